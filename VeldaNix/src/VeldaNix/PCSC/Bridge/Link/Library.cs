/*
 * Holds assembly-wide static state: a debug flag and module information for this assembly.
 */
#region Using directives

using System.Reflection;
using VeldaNix.LibCs;

#endregion

namespace VeldaNix.PCSC.Bridge.Link
{
	public static class Library
	{
		public static bool Debug = false;
		/// <summary>
		/// Built once from the assembly containing this code, not the caller's.
		/// </summary>
		public static readonly AppModuleInfo ModuleInfo = new AppModuleInfo(Assembly.GetExecutingAssembly());
	}
}
