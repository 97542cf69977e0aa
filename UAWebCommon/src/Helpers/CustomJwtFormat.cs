/*
 * Validates incoming bearer tokens against a fixed issuer, a list of audiences and a symmetric
 * key, and wraps the resulting identity in an OWIN authentication ticket. It never creates tokens.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Security;

namespace UAWebCommon.Helpers
{
    /// <summary>
    /// Reads the HMAC-signed JWTs of the sign-in service: signature, issuer, audience and lifetime are checked;
    /// the name is the user's Kuerzel, the roles and document claims stay on the identity.
    /// </summary>
    public class CustomJwtFormat : ISecureDataFormat<AuthenticationTicket>
    {
        private readonly string _issuer;
        private readonly string[] _allowedAudiences;
        private readonly byte[] _symmetricKey;

        public CustomJwtFormat(string issuer, string[] allowedAudiences, byte[] symmetricKey)
        {
            _issuer = issuer;
            _allowedAudiences = allowedAudiences;
            _symmetricKey = symmetricKey;
        }

        public string Protect(AuthenticationTicket data)
        {
            // Protect always throws, so this format can only read tokens, never write them.
            throw new NotSupportedException("Tokens are issued by the sign-in service.");
        }

        public AuthenticationTicket Unprotect(string protectedText)
        {
            // A ClockSkew of zero removes the handler's default five-minute tolerance, so a token
            // is rejected the moment its expiry passes.
            var parameters = new TokenValidationParameters
            {
                ValidIssuer = _issuer,
                ValidAudiences = _allowedAudiences,
                IssuerSigningKey = new SymmetricSecurityKey(_symmetricKey),
                ClockSkew = TimeSpan.Zero
            };

            SecurityToken token;
            // ValidateToken throws on a bad signature, issuer, audience or lifetime instead of
            // returning null, and the exception propagates to the caller.
            ClaimsPrincipal principal = new JwtSecurityTokenHandler().ValidateToken(protectedText, parameters, out token);

            // The ticket's issue and expiry times are taken from the validated token's validity
            // window.
            return new AuthenticationTicket((ClaimsIdentity)principal.Identity, new AuthenticationProperties
            {
                IssuedUtc = token.ValidFrom,
                ExpiresUtc = token.ValidTo
            });
        }
    }
}
