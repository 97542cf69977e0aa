// Stand-in for the sign-in service, which is not part of this project: prints a JWT signed with the shared
// secret of the host's settings, for a user short name (Kuerzel), roles and extra claims.
// Usage: SignIn.exe <Kuerzel> [role,role,...] [claim=value ...] [minutes=N] [audience=ID]
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;

namespace SignIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: SignIn.exe <Kuerzel> [role,role,...] [claim=value ...] [minutes=N] [audience=ID]");
                return 2;
            }
            var claims = new List<Claim> { new Claim("unique_name", args[0]) };
            if (args.Length > 1)
                claims.AddRange(args[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(r => new Claim("role", r)));
            int minutes = 60;
            string audience = ConfigurationManager.AppSettings["OAUTH_STD_AUDIENCE_IDS"].Split(',')[0];
            foreach (var pair in args.Skip(2).Select(a => a.Split(new[] { '=' }, 2)))
            {
                if (pair[0] == "minutes") minutes = int.Parse(pair[1]);
                else if (pair[0] == "audience") audience = pair[1];
                else claims.Add(new Claim(pair[0], pair[1]));
            }
            Console.WriteLine(CreateToken(claims, audience, minutes));
            return 0;
        }

        public static string CreateToken(IEnumerable<Claim> claims, string audience, int minutes)
        {
            var key = new SymmetricSecurityKey(Convert.FromBase64String(ConfigurationManager.AppSettings["OAUTH_SECRET"]));
            DateTime now = DateTime.UtcNow;
            var token = new JwtSecurityToken(ConfigurationManager.AppSettings["OAUTH_ISSUER"], audience, claims,
                now.AddMinutes(Math.Min(0, minutes) - 1), now.AddMinutes(minutes),
                new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
            return new JwtSecurityTokenHandler().WriteToken(token);
        }
    }
}
