namespace GarsaNia;
// SKELETON (to be written)
static class LocalPriceStatusTests
{
 internal static void Run(Action<bool,string> check)=>throw new NotImplementedException();
 internal static void RunUi(Action<bool,string> check)=>throw new NotImplementedException();
}
