// Stand-in for Excel-DNA (ExcelDna.Integration, ExcelDna.Integration.CustomUI and
// ExcelDna.IntelliSense), which is not to be had here. It holds only the members that CodeText
// and the Excel stand-in (stubs/Excel) use; it is not Excel-DNA's code.
using System;
using System.IO;

namespace ExcelDna.Integration
{
    /// <summary>Implemented by an add-in; the host calls AutoOpen on load and AutoClose on unload.</summary>
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    public static class ExcelDnaUtil
    {
        /// <summary>The add-in file that was loaded; the host sets it before the add-in's code runs.</summary>
        public static FileInfo XllPathInfo { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public string Name;
        public string Description;
        public string Category;
        public bool IsHidden;
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class ExcelArgumentAttribute : Attribute
    {
        public string Name;
        public string Description;
    }

    /// <summary>The cell errors a worksheet function can return.</summary>
    public enum ExcelError
    {
        ExcelErrorValue,
        ExcelErrorNum
    }
}

namespace ExcelDna.Integration.CustomUI
{
    /// <summary>Base of an add-in's ribbon class; the host calls its callbacks by the names in the CustomUI.</summary>
    public abstract class ExcelRibbon
    {
    }

    public interface IRibbonUI
    {
    }

    public interface IRibbonControl
    {
    }
}

namespace ExcelDna.IntelliSense
{
    /// <summary>Shows the Description texts of the functions while a formula is typed, as long as it is installed.</summary>
    public static class IntelliSenseServer
    {
        public static bool IsInstalled { get; private set; }

        public static void Install()
        {
            IsInstalled = true;
        }

        public static void Uninstall()
        {
            IsInstalled = false;
        }
    }
}
