/*
 * Exposes one process-wide static integer that any code can read or overwrite.
 */
namespace TdxBanlv
{
    public class CommonMethod
    {
        /// <summary>
        /// 下载进度(百分比)
        /// </summary>
        public static int autostep;
    }
}
