// Stand-in for the System.Linq.Dynamic package (not served): its DynamicQueryable, handed on to the served
// System.Linq.Dynamic.Core, which holds the same operations under System.Linq.Dynamic.Core.DynamicQueryableExtensions.
using System.Linq.Dynamic.Core;

namespace System.Linq.Dynamic
{
    public static class DynamicQueryable
    {
        public static int Count(IQueryable source)
        {
            return DynamicQueryableExtensions.Count(source);
        }

        public static IQueryable Skip(IQueryable source, int count)
        {
            return DynamicQueryableExtensions.Skip(source, count);
        }

        public static IQueryable Take(IQueryable source, int count)
        {
            return DynamicQueryableExtensions.Take(source, count);
        }
    }
}
