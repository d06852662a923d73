// Stand-in for the Outlook type library interop (assembly Interop.Outlook, namespace Outlook): the enums
// that mapping and filter data name by type ("Outlook.<name>, Interop.Outlook", loaded by reflection).
namespace Outlook
{
	public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }
}
