namespace Solrenia.FieldArtillery
{
	/// <summary>
	/// The working part of a farm wagon. Order must match FarmWagons.Designs, which is indexed by it.
	/// </summary>
	internal enum FarmImplement
	{
		Plow,
		Sower,
		Combine
	}
}
