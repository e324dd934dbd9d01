using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CrossPlatformRuntime.DataStore
{
    /// <summary>
    /// Describes one field of a data object type. Comparers and PseudoEquals identify a column by
    /// PseudoEqualityConstant, not by reference, so copies made by Inherit still match.
    /// </summary>
    public abstract class Column
    {
        private string _sqlName;
        /// <summary>
        /// The same constant object is shared between a column and every copy made from it by
        /// Inherit.
        /// </summary>
        protected readonly object PseudoEqualityConstant;

        public string Name { get; private set; }
        public Type DataObjectType { get; private set; }
        public Type DataType { get; private set; }
        public Constraint Constraint { get; private set; }
        public bool IsLogicalKeyComponent { get; set; }
        /// <summary>
        /// Describes the importance of this column when listing ambiguous objects. The lower
        /// the priority number, the more important this column. For example, a Person object
        /// may define their Name columns as having a priority of 0, leaving the rest of the
        /// columns alone; columns with 0 priority will be shown first.
        ///
        /// The sort order is <see cref="Int32.MinValue"/> (most important) and <see cref="Int32.MaxValue"/>
        /// (least important).
        /// </summary>
        public int LogicalKeyPriority { get; set; }
        /// <summary>
        /// The name for this Column in the underlying SQL data source. This is usually optional,
        /// as CrossPlatformRuntime can automatically generate unique names to avoid conflicts, but this allows
        /// the parameter to be specified for debugging purposes.
        /// </summary>
        public string SqlName
        {
            get
            {
                return _sqlName;
            }
            set
            {
                // Null or empty values are ignored, so SqlName keeps its previous value, which
                // starts out as Name.
                if (!String.IsNullOrEmpty(value))
                {
                    _sqlName = value;
                }
            }
        }

        public bool HasSqlIndex { get; set; }


        internal Column(string name, Type dataObjectType, Type dataType, Constraint constraint, object pseudoEqualityConstant)
        {
            Name = name;
            DataType = dataType;
            Constraint = constraint;
            DataObjectType = dataObjectType;
            PseudoEqualityConstant = pseudoEqualityConstant;

            _sqlName = Name;
            // MaxValue is the least important priority, so a column is least important until told
            // otherwise.
            LogicalKeyPriority = Int32.MaxValue;
            HasSqlIndex = false;
        }

        /// <summary>
        /// Builds a throwaway instance only to read its Columns, which is why T needs a
        /// parameterless constructor.
        /// </summary>
        public static Column[] GetColumns<T>() where T : GeneratedObject, new()
        {
            var data = new T();
            return data.Columns;
        }

        public bool OperatesOn<T>() where T : GeneratedObject
        {
            return OperatesOn(typeof(T));
        }

        public bool OperatesOn(Type type)
        {
            // True in either direction of inheritance: a base type's column applies to derived
            // types, and a derived type's column to its base.
            return DataObjectType.IsAssignableFrom(type) || type.IsAssignableFrom(DataObjectType);
        }

        public override string ToString()
        {
            return String.Format("{0}.{1}", DataObjectType.Name, Name);
        }

        public abstract object GetValue(GeneratedObject obj);
        public abstract void SetValue(GeneratedObject obj, object value);

        public bool PseudoEquals(Column otherColumn)
        {
            // == on object compares references, so only columns sharing the exact constant
            // instance are equal. A null otherColumn throws.
            return PseudoEqualityConstant == otherColumn.PseudoEqualityConstant;
        }

        /// <summary>
        /// This class is used for getting dictionary keys to operate as intended on column objects
        /// </summary>
        public sealed class Comparer : IEqualityComparer<Column>, System.Collections.IEqualityComparer
        {
            #region IEqualityComparer<Column> Members

            /// <summary>
            /// Also requires the same DataObjectType, so a base column and its inherited copy are
            /// different dictionary keys. A null x throws.
            /// </summary>
            public bool Equals(Column x, Column y)
            {
                return x.PseudoEquals(y) && x.DataObjectType == y.DataObjectType;
            }

            public int GetHashCode(Column obj)
            {
                // Hashes only the constant, which stays consistent because equal columns always
                // share it.
                return obj.PseudoEqualityConstant.GetHashCode();
            }

            #endregion

            #region IEqualityComparer Members

            bool System.Collections.IEqualityComparer.Equals(object x, object y)
            {
                if (x is Column && y is Column)
                {
                    return Equals((Column)x, (Column)y);
                }

                // Objects that are not both columns fall back to reference equality.
                return Object.ReferenceEquals(x, y);
            }

            int System.Collections.IEqualityComparer.GetHashCode(object obj)
            {
                Column col = obj as Column;
                return col != null ? col.PseudoEqualityConstant.GetHashCode() : obj.GetHashCode();
            }

            #endregion
        }

        /// <summary>
        /// Use this class to check if two columns have the same unique name
        /// </summary>
        public sealed class UniqueNameComparer : IEqualityComparer<Column>, System.Collections.IEqualityComparer
        {
            /// <summary>
            /// Ignores DataObjectType, so a column and its inherited copies count as the same name.
            /// </summary>
            public bool Equals(Column x, Column y)
            {
                return x.PseudoEquals(y);
            }

            public int GetHashCode(Column obj)
            {
                return obj.PseudoEqualityConstant.GetHashCode();
            }

            bool System.Collections.IEqualityComparer.Equals(object x, object y)
            {
                if (x is Column && y is Column)
                {
                    return Equals((Column)x, (Column)y);
                }

                return Object.ReferenceEquals(x, y);
            }

            int System.Collections.IEqualityComparer.GetHashCode(object obj)
            {
                Column col = obj as Column;
                return col != null ? col.PseudoEqualityConstant.GetHashCode() : obj.GetHashCode();
            }
        }
    }

    /// <summary>
    /// Use this class to define a column with physical storage backing in the database.
    /// If your column defines a physical data store on the device in which the application
    /// is running use this class.
    /// </summary>
    /// <typeparam name="TDataObject">The object type declaring the column</typeparam>
    public class Column<TDataObject> : Column where TDataObject : GeneratedObject
    {
        /// <summary>
        /// Static per TDataObject. Every column built is added and never removed, so all of them
        /// stay reachable.
        /// </summary>
        private static readonly List<Column<TDataObject>> columnRegistry = new List<Column<TDataObject>>();

        private readonly GetValueCallback<TDataObject> getValue;
        private readonly SetValueCallback<TDataObject> setValue;

        public Column(string name, Type dataType, Constraint constraint, GetValueCallback<TDataObject> getValue, SetValueCallback<TDataObject> setValue)
            : this(name, dataType, constraint, getValue, setValue, new object())
        {

        }

        private Column(string name, Type dataType, Constraint constraint, GetValueCallback<TDataObject> getValue, SetValueCallback<TDataObject> setValue, object pseudoEqualityConstant)
            : base(name, typeof(TDataObject), dataType, constraint, pseudoEqualityConstant)
        {
            // AAAARGH. This is gross. It is necessary to ensure that your instances survive AppDomain reload problems.
            // If this marks other problems in your code, I strongly suggest localizing the problem
            // as this code is not guaranteed to COMPLETELY solve AppDomain issues.
            // The reason this is done at all is because the LogicalKeyComponent extension method on column relies on
            // object identity.
            lock (columnRegistry)
            {
                // List<T> is not thread-safe, and columns may be constructed on several threads.
                columnRegistry.Add(this);
            }

            this.getValue = getValue;
            this.setValue = setValue;
        }

        public override object GetValue(GeneratedObject obj)
        {
            // A null object and an object of the wrong type both end up null here and both throw.
            TDataObject value = obj as TDataObject;
            if (value == null)
            {
                throw new ArgumentException("Object cannot be null and must be of type " + typeof(TDataObject).Name);
            }

            return getValue(value);
        }

        public override void SetValue(GeneratedObject obj, object value)
        {
            TDataObject val = obj as TDataObject;
            if (val == null)
            {
                throw new ArgumentException("Object cannot be null and must be of type " + typeof(TDataObject).Name);
            }

            setValue(val, value);
        }

        /// <summary>
        /// Inherits all the managers and sql names from another type
        /// </summary>
        public Column<TInheriteeDataType> Inherit<TInheriteeDataType>() where TInheriteeDataType : TDataObject, new()
        {
            Debug.Assert(typeof(TDataObject).IsAssignableFrom(typeof(TInheriteeDataType)), "TDataObject " + typeof(TDataObject).Name + " is not assignable from " + typeof(TInheriteeDataType).Name);

            // Reuses PseudoEqualityConstant so the copy PseudoEquals the source. Only
            // IsLogicalKeyComponent is copied; SqlName, LogicalKeyPriority and HasSqlIndex start
            // from the constructor defaults.
            return new Column<TInheriteeDataType>(Name, DataType, Constraint, (GetValueCallback<TInheriteeDataType>)getValue, (SetValueCallback<TInheriteeDataType>)setValue, PseudoEqualityConstant)
            {
                IsLogicalKeyComponent = this.IsLogicalKeyComponent,
            };
        }
    }
}
