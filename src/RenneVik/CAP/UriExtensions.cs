using System.Collections.Specialized;
using System.Web;

namespace RenneVik.CAP
{
    /// <summary>
    /// Uri 扩展
    /// </summary>
    public static class UriExtensions
    {
        /// <summary>
        /// 解析查询字符串
        /// </summary>
        public static NameValueCollection QueryString(this Uri uri)
        {
            return HttpUtility.ParseQueryString(uri.Query);
        }
    }
}
