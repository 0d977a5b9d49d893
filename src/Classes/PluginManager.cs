/*
 * Finds the plugin scripts and builds two generated scripts from them. One is a loader that writes
 * a script tag for global_params.js and then one for each plugin. The other is a line declaring
 * the plugin names as a JavaScript array. GetPluginList rereads the folder on every call, and
 * generatePluginsJS uses its key order for both outputs.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace gclient.Classes
{
    public class _plugin_info
    {
        public string _name;
        public byte[] _source;
    }

    public class PluginsJS
    {
        public byte[] plugin_js;
        public byte[] script_params;
    }

    /// <summary>
    /// The plugin scripts (*.js) of the folder Plugins in the current directory.
    /// </summary>
    public class PluginManager
    {
        public const string Root = "http://plugins/";

        private string Folder
        {
            get { return Path.Combine(Environment.CurrentDirectory, "Plugins"); }
        }

        public SortedList GetPluginList()
        {
            // A non-generic SortedList orders keys with the default comparer, so plugins come in
            // order of file name; without a Plugins folder the list stays empty and the names line
            // is "var plugins = [];".
            SortedList list = new SortedList();
            if (!Directory.Exists(Folder))
                return list;
            foreach (string file in Directory.GetFiles(Folder, "*.js"))
            {
                _plugin_info info = new _plugin_info();
                info._name = Path.GetFileNameWithoutExtension(file);
                info._source = File.ReadAllBytes(file);
                list.Add(Root + Path.GetFileName(file), info);
            }
            return list;
        }

        public PluginsJS generatePluginsJS()
        {
            SortedList list = GetPluginList();
            StringBuilder loader = new StringBuilder(Load(Root + "global_params.js"));
            StringBuilder names = new StringBuilder("var plugins = [");
            for (int i = 0; i < list.Count; i++)
            {
                loader.Append(Load((string)list.GetKey(i)));
                // Example: map.js and chat.js give a loader for global_params.js, chat.js, map.js
                // and the line "var plugins = ['chat', 'map'];"; a quote inside a name becomes \'.
                names.Append((i > 0 ? ", " : "") + "'" + ((_plugin_info)list.GetByIndex(i))._name.Replace("'", "\\'") + "'");
            }
            names.Append("];\n");
            PluginsJS js = new PluginsJS();
            js.plugin_js = Encoding.UTF8.GetBytes(loader.ToString());
            js.script_params = Encoding.UTF8.GetBytes(names.ToString());
            return js;
        }

        private static string Load(string address)
        {
            return "document.write(\"<script src='" + address + "' type='text/javascript'></script>\");\n";
        }
    }
}
