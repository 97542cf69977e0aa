using System.Threading.Tasks;
using Microsoft.Owin.Security.OAuth;

namespace UAWebCommon.Helpers
{
    /// <summary>
    /// Takes the token from the query string when it is there, so that downloads and navigations carry it;
    /// otherwise the token of the Authorization header stays.
    /// </summary>
    public class QueryStringOAuthBearerProvider : OAuthBearerAuthenticationProvider
    {
        private readonly string _name;

        public QueryStringOAuthBearerProvider(string name)
        {
            _name = name;
        }

        public override Task RequestToken(OAuthRequestTokenContext context)
        {
            string value = context.Request.Query.Get(_name);

            if (!string.IsNullOrEmpty(value))
                context.Token = value;

            return Task.FromResult<object>(null);
        }
    }
}
