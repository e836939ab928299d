/*
 * Shares one UIBrand, built once from the Brand folder, across the whole process.
 */
namespace AlveNix.Cag.Core.Agent
{
	public static class UIBrandManager
	{
		public static UIBrand Current { get; } = new UIBrand (Environment.GetBrandDir ());
	}
}
