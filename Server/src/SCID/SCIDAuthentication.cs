/*
 * Finds the SCID account behind a request from a token, taken from the parsed body or else from a
 * Bearer Authorization header, and looks it up through SCIDBase.LoadByToken.
 */
using Microsoft.AspNetCore.Http;
using Telrarix.Laser.Server.Database.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telrarix.Laser.Server.SCID
{
    internal static class SCIDAuthentication
    {
        public static SCIDAccount FromBody(Dictionary<string, string> body)
        {
            if (body == null) return null;
            // A body with none of the token keys gives a null token, and LoadByToken turns that
            // into a null account.
            string token = GetToken(body);
            return SCIDBase.LoadByToken(token);
        }

        public static SCIDAccount FromRequest(HttpRequest request, Dictionary<string, string> body)
        {
            string token = GetToken(body);
            // A token in the body wins over the header, even when both are sent.
            if (!string.IsNullOrEmpty(token)) return SCIDBase.LoadByToken(token);
            if (request == null) return null;

            string authorization = request.Headers["Authorization"].FirstOrDefault();
            if (authorization?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) != true) return null;

            // Seven is the length of "Bearer ". For "Bearer abc ", the slice and Trim give "abc".
            string headerToken = authorization[7..].Trim();
            return SCIDBase.LoadByToken(headerToken);
        }

        private static string GetToken(Dictionary<string, string> body)
        {
            if (body == null) return null;
            // Keys are checked in this order and the first non-blank value wins, so scid_token
            // beats token when both are present.
            foreach (string name in new[] { "scid_token", "scidToken", "access_token", "token" })
            {
                if (body.TryGetValue(name, out string value) && !string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
            return null;
        }
    }
}
