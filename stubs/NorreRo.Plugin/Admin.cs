/*
 * Stand-in for the host CMS's plug-in SDK: named operations for the host's assistant, and the
 * number helper of its JSON namespace.
 */
namespace NorreRo.Plugin.Admin
{
    public sealed class PluginOperationSpec(string name, string description, string argsExample, bool mutates = false, bool personal = false, bool internalOnly = false)
    {
        public string Name => name;
        public string Description => description;
        public string ArgsExample => argsExample;
        public bool Mutates => mutates;
        public bool Personal => personal;
        public bool InternalOnly => internalOnly;
    }
}

namespace NorreRo.Plugin.Json
{
    public static class JsonText
    {
        /// <summary>A number as invariant digits.</summary>
        public static string N(this long value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
