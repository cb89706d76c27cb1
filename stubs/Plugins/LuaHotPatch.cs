// Stand-in for the Lua VM's hot-patch hub. No Lua runs in this build, so no patch is loaded and
// every method keeps its C# body.
using System.Reflection;

namespace lua.hotpatch
{
    public static class LuaHotPatchLoader
    {
        public static bool Hub(string signature, MethodBase method, object target, out object result, object[] args)
        {
            result = null;
            return false;
        }
    }
}
