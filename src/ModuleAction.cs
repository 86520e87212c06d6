namespace ClientSetup.WPF
{
    /// <summary>
    /// Describes the action possible for a module.
    /// </summary>
    public enum ModuleAction
    {
        Install, 
        Uninstall, 
        Upgrade, 
        /// <summary>
        /// OnlyGraphic yields RequestState.None in planning, so its package stays untouched.
        /// </summary>
        OnlyGraphic
    }
}
