namespace JalmeTra.BigBang.XamForms
{
    public static class ComponentLoader
    {
        /// <summary>
        /// Called by the platform project at start so this assembly is loaded (and kept by the linker) before the
        /// Forms layer uses its pages and popups. There is nothing else to set up.
        /// </summary>
        public static void Init()
        {
        }
    }
}
