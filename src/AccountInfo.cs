/*
 * Plain holder for an account's INN and KPP values.
 */
namespace Talneren.Diadoc;

public class AccountInfo
{
    public string Inn { get; set; }

    public string Kpp { get; set; }
}
