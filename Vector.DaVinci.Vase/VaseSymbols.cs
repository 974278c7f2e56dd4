namespace Vector.DaVinci.Vase
{
    /// <summary>
    /// Fixed names used to read the user-variable XML file and to locate deployed files. Changing a
    /// value here changes the file format or layout the tool expects.
    /// </summary>
    public static class VaseSymbols
    {

        #region user variables

        public static string UserVariableRootElement
        {
            get { return "variables"; }
        }

        public static string UserVariableElement
        {
            get { return "variable"; }
        }

        public static string UserVariableNameAttribute
        {
            get { return "name"; }
        }

        public static string UserVariableValueAttribute
        {
            get { return "value"; }
        }

        /// <summary>
        /// Returns the name of the schema file of the user variables file.
        /// </summary>
        public static string UserVariableSchemaFile
        {
            // This name must stay consistent with the element and attribute names above, which the
            // schema file defines.
            get { return "UserVariable.xsd"; }
        }
        #endregion

        /// <summary>
        /// The directory path where a library for Vase and friends should be deployed.
        /// </summary>
        internal static string LibDir
        {
            get { return "lib"; }
        }
    }
}
