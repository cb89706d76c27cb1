// Stand-in for the Wechat Pay SDK (see PaySdk): answers unpaid unless a test sets the result.
namespace common
{
    public class Wechat : PaySdk<Wechat>
    {
    }
}
