// Stands in for the Office type library's ribbon interfaces (Microsoft.Office.Core, office.dll) and for COM release
// (System.Runtime.InteropServices.Marshal.ReleaseComObject): there is no COM here.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility { string GetCustomUI(string RibbonID); }
    public interface IRibbonUI { void Invalidate(); }
    public interface IRibbonControl { string Id { get; } }
}

// In the global namespace so that C# binds the add-in's `Marshal` here before System.Runtime.InteropServices
// (whose ReleaseComObject throws on anything that is not a COM wrapper).
public static class Marshal
{
    public static int ReleaseComObject(object o) => 0;
}
