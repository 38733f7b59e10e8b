namespace TelleTo.Contract
{
	/// <summary>
	/// String IDs for the four supported processing-machine types.
	/// </summary>
	public static class ProcessorType
	{
		/// <summary>
		/// Const values are compiled into each referencing assembly, so changing one means
		/// rebuilding every component that uses it.
		/// </summary>
		public const string Smelter     = "smelter";
		public const string Fermenter   = "fermenter";
		public const string Cooking     = "cooking";
		public const string Incinerator = "incinerator";
	}

	/// <summary>
	/// Recipe formula kind.
	/// </summary>
	public static class RecipeFormula
	{
		public const string Vanilla = "vanilla";
		public const string Custom  = "custom";
	}
}
