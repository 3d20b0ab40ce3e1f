/*
 * A record that carries one promo item code, which is empty by default.
 */
namespace Peltebex.ProofMate.Models;

public record OrderRequestDto
{
    private string _promoItemCode = string.Empty;
    public string PromoItemCode
    {
        get { return _promoItemCode; }
        set { _promoItemCode = value; }
    }
}
