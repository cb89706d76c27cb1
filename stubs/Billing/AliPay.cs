// Stand-in for the AliPay SDK (see PaySdk): answers unpaid unless a test sets the result.
namespace common
{
    public class AliPay : PaySdk<AliPay>
    {
    }
}
