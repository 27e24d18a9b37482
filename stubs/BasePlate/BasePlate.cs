/*
 * 替身（stand-in）：基础平台的 bin/BasePlate.dll。首页只在这个文件存在时提供注册，
 * LccCache.ClearCache 通过反射调用 BasePlate.Module.ReleaseCache。
 */
namespace BasePlate
{
    public class Module
    {
        /// <summary>基础平台释放自己的授权缓存；替身没有缓存可释放</summary>
        public void ReleaseCache()
        {
        }
    }
}
