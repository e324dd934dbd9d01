using System;

namespace CrossPlatformRuntime.ViewModels.Databinding
{
    public enum BindingMode
    {
        Default,
        OneWay,
        OneTime,
        ReadOnly
    }

    /// <summary>
    /// Marks a member that views bind to, and how.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public class BoundMemberAttribute : Attribute
    {
        public BindingMode BindingMode { get; set; }
    }
}
