namespace BelraLia.Shared.Helpers;

public static class ProductInfo
{
	public const string ProductName = "BelraLia";
}
