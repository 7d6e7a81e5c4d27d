/*
 * Holds a counterparty's INN, KPP and name. DocumentStorage fills only INN and KPP.
 */
namespace Talneren.Diadoc
{
	public class InnKppName
	{
		public string Inn { get; set; }
		public string Kpp { get; set; }
		public string Name { get; set; }
	}
}
