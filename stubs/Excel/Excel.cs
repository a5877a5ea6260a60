// Stand-in for Excel, which is not to be had here: a console program that loads an add-in from
// its .dna file as Excel-DNA does, builds the ribbon's drop-down from the CustomUI, and calls the
// worksheet functions from the formulas it reads on standard input. It is not Excel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using ExcelDna.IntelliSense;

namespace Excel
{
    public class ExcelHost
    {
        #region member
        readonly List<IExcelAddIn> _addIns = new List<IExcelAddIn>();
        readonly Dictionary<string, MethodInfo> _functions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        readonly ExcelRibbon _ribbon;
        readonly XElement _customUI;
        readonly XElement _dropDown;
        readonly IRibbonControl _control = new RibbonControl();
        readonly List<object> _itemIDs = new List<object>();
        readonly List<string> _itemLabels = new List<string>();
        int _selected = -1;

        class RibbonUI : IRibbonUI { }
        class RibbonControl : IRibbonControl { }
        #endregion

        /// <summary>
        /// Loads the ExternalLibrary of the .dna file, registers its functions and calls AutoOpen.
        /// </summary>
        public ExcelHost(string dnaPath)
        {
            XElement dna = XElement.Load(dnaPath);
            ExcelDnaUtil.XllPathInfo = new FileInfo(dnaPath);
            Assembly library = Assembly.LoadFrom(Path.Combine(ExcelDnaUtil.XllPathInfo.DirectoryName, dna.Element("ExternalLibrary").Attribute("Path").Value));
            foreach (Type type in library.GetExportedTypes().Where(t => !t.IsAbstract))
            {
                if (typeof(IExcelAddIn).IsAssignableFrom(type)) _addIns.Add((IExcelAddIn)Activator.CreateInstance(type));
                if (typeof(ExcelRibbon).IsAssignableFrom(type)) _ribbon = (ExcelRibbon)Activator.CreateInstance(type);
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    ExcelFunctionAttribute function = method.GetCustomAttribute<ExcelFunctionAttribute>();
                    if (function != null) _functions[function.Name ?? method.Name] = method;
                }
            }
            _customUI = dna.Element("CustomUI")?.Elements().FirstOrDefault();
            _dropDown = _customUI?.Descendants().FirstOrDefault(e => e.Name.LocalName == "dropDown");
            foreach (IExcelAddIn addIn in _addIns) addIn.AutoOpen();
        }

        /// <summary>
        /// Builds the drop-down through the ribbon's callbacks and tells its items and selection.
        /// </summary>
        public string LoadRibbon()
        {
            if (_ribbon == null || _dropDown == null) return "";
            Callback(_customUI, "onLoad", new RibbonUI());
            int count = (int)(Callback(_dropDown, "getItemCount", _control) ?? 0);
            for (int index = 0; index < count; index++)
            {
                _itemIDs.Add(Callback(_dropDown, "getItemID", _control, index));
                _itemLabels.Add((string)Callback(_dropDown, "getItemLabel", _control, index));
            }
            _selected = (int)(Callback(_dropDown, "getSelectedItemIndex", _control) ?? -1);
            return Selection();
        }

        /// <summary>
        /// One line of input: the label of a drop-down item chooses it, a formula calls its
        /// function, and a formula left open shows the descriptions.
        /// </summary>
        public string Input(string line)
        {
            line = line.Trim();
            int item = _itemLabels.IndexOf(line);
            if (item >= 0)
            {
                Callback(_dropDown, "onAction", _control, Convert.ToString(_itemIDs[item]), item);
                _selected = item;
                return Selection();
            }
            Match formula = Regex.Match(line, @"^=\s*(\w+)\s*\((.*?)(\))?\s*$");
            if (!formula.Success) return line;
            if (!_functions.TryGetValue(formula.Groups[1].Value, out MethodInfo method)) return "#NAME?";
            if (!formula.Groups[3].Success) return IntelliSenseServer.IsInstalled ? Descriptions(method) : "";
            try
            {
                ParameterInfo[] parameters = method.GetParameters();
                List<string> arguments = Arguments(formula.Groups[2].Value);
                object[] values = new object[Math.Max(parameters.Length, arguments.Count)];
                for (int index = 0; index < values.Length; index++)
                {
                    object value = index < arguments.Count ? Value(arguments[index]) : Type.Missing;
                    values[index] = value == Type.Missing || index >= parameters.Length ? value
                        : Convert.ChangeType(value, parameters[index].ParameterType, CultureInfo.InvariantCulture);
                }
                return Display(method.Invoke(null, values));
            }
            catch (Exception)
            {
                // Excel-DNA answers #VALUE! for a function that throws.
                return "#VALUE!";
            }
        }

        /// <summary>
        /// Calls AutoClose on each add-in, as Excel does when the add-in is unloaded.
        /// </summary>
        public void Close()
        {
            foreach (IExcelAddIn addIn in _addIns) addIn.AutoClose();
        }

        #region helper
        object Callback(XElement element, string attribute, params object[] arguments)
        {
            string name = element.Attribute(attribute)?.Value;
            if (name == null) return null;
            try
            {
                return _ribbon.GetType().GetMethod(name).Invoke(_ribbon, arguments);
            }
            catch (TargetInvocationException ex)
            {
                // Excel ignores an exception from a ribbon callback.
                Console.WriteLine(name + ": " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message);
                return null;
            }
        }

        string Selection()
        {
            string items = string.Join(" ", _itemLabels.Select((label, index) => _itemIDs[index] + ":" + label));
            return (_dropDown.Attribute("label")?.Value ?? _dropDown.Attribute("id").Value) + ": " + items
                + " | ausgewählt: " + (_selected >= 0 && _selected < _itemLabels.Count ? _itemLabels[_selected] : "-");
        }

        static List<string> Arguments(string text)
        {
            List<string> arguments = new List<string>();
            StringBuilder argument = new StringBuilder();
            bool quoted = false;
            foreach (char c in text)
            {
                if (c == '"') quoted = !quoted;
                // Both ';' and ',' end an argument outside quotes here, while Excel takes only the
                // list separator of its language setting, so a formula with either separator
                // reaches the function the same way in this stub.
                if (!quoted && (c == ';' || c == ','))
                {
                    arguments.Add(argument.ToString());
                    argument.Clear();
                }
                else argument.Append(c);
            }
            if (arguments.Count > 0 || argument.ToString().Trim() != "") arguments.Add(argument.ToString());
            return arguments;
        }

        static object Value(string argument)
        {
            argument = argument.Trim();
            if (argument == "") return Type.Missing;
            if (argument.StartsWith("\"") && argument.EndsWith("\"") && argument.Length > 1)
                return argument.Substring(1, argument.Length - 2).Replace("\"\"", "\"");
            switch (argument.ToUpperInvariant())
            {
                case "WAHR":
                case "TRUE":
                    return true;
                case "FALSCH":
                case "FALSE":
                    return false;
            }
            return double.Parse(argument, CultureInfo.InvariantCulture);
        }

        static string Display(object value)
        {
            // Only ExcelErrorNum keeps its own text; every other ExcelError shows as #VALUE! in
            // this stub, unlike Excel, which shows each error by its own text, such as #N/A for
            // ExcelErrorNA or #DIV/0! for ExcelErrorDiv0.
            if (value is ExcelError error) return error == ExcelError.ExcelErrorNum ? "#NUM!" : "#VALUE!";
            // null and DBNull give an empty cell.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        static string Descriptions(MethodInfo method)
        {
            ExcelFunctionAttribute function = method.GetCustomAttribute<ExcelFunctionAttribute>();
            StringBuilder text = new StringBuilder(function.Name + ": " + function.Description);
            foreach (ParameterInfo parameter in method.GetParameters())
            {
                ExcelArgumentAttribute argument = parameter.GetCustomAttribute<ExcelArgumentAttribute>();
                text.AppendLine().Append("  " + (argument?.Name ?? parameter.Name));
                if (argument?.Description != null) text.Append(": " + argument.Description);
            }
            return text.ToString();
        }
        #endregion

        static void Main(string[] args)
        {
            ExcelHost excel = new ExcelHost(args[0]);
            Console.WriteLine(excel.LoadRibbon());
            string line;
            while ((line = Console.ReadLine()) != null) Console.WriteLine(excel.Input(line));
            excel.Close();
        }
    }
}
