using System;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Web.Http.Routing;

namespace UAWebCommon.Helpers
{
    /// <summary>
    /// Finds only the controllers in the namespace of T and its sub-namespaces, so that several services
    /// can share one process.
    /// </summary>
    public class TypedHttpControllerTypeResolver<T> : DefaultHttpControllerTypeResolver
    {
        public TypedHttpControllerTypeResolver()
            : base(t => t != null && t.IsClass && t.IsVisible && !t.IsAbstract
                && typeof(IHttpController).IsAssignableFrom(t)
                && t.Name.EndsWith("Controller", StringComparison.OrdinalIgnoreCase)
                && t.Namespace != null
                && (t.Namespace == typeof(T).Namespace || t.Namespace.StartsWith(typeof(T).Namespace + ".")))
        {
        }
    }

    /// <summary>
    /// The attribute routes of the controllers the typed resolver found.
    /// </summary>
    public class TypedDirectRouteProvider<T> : DefaultDirectRouteProvider
    {
    }
}
