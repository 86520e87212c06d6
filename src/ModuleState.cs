namespace ClientSetup.WPF
{
    /// <summary>
    /// Describes the states a module can have.
    /// </summary>
    public enum ModuleState
    {
        /// <summary>
        /// ModuleSelection is 0, the default of an unset ModuleState field.
        /// </summary>
        ModuleSelection, 
        Waiting, 
        Installing,
        Done
    }
}
