/*
 * Holds a product line's name, count and price.
 */
namespace Talneren.Diadoc
{
	public class Product
	{
		public string Name { get; set; }
		public int Count { get; set; }
		public decimal Price { get; set; }
	}
}
