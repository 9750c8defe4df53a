// Part of the Nancy 1.x stand-in: the user identity and the module checks (Nancy.Security), and forms
// authentication (Nancy.Authentication.Forms): a cookie holding the user's identifier, signed with a key
// made when the process starts, which the IUserMapper turns back into the user on each request.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Nancy.Bootstrapper;
using Nancy.Security;

namespace Nancy.Security
{
    public interface IUserIdentity
    {
        string UserName { get; }

        IEnumerable<string> Claims { get; }
    }

    public static class ModuleSecurity
    {
        /// <summary>Every route of the module answers 401 to a request without a signed-in user.</summary>
        public static void RequiresAuthentication(this NancyModule module)
        {
            module.Before.Add(context => IsAuthenticated(context) ? null : new Response { StatusCode = HttpStatusCode.Unauthorized });
        }

        /// <summary>Every route of the module answers 401 without a user and 403 to a user who lacks one of the claims.</summary>
        public static void RequiresClaims(this NancyModule module, IEnumerable<string> requiredClaims)
        {
            module.Before.Add(context =>
            {
                if (!IsAuthenticated(context))
                    return new Response { StatusCode = HttpStatusCode.Unauthorized };
                var claims = context.CurrentUser.Claims ?? Enumerable.Empty<string>();
                return requiredClaims.All(claims.Contains) ? null : new Response { StatusCode = HttpStatusCode.Forbidden };
            });
        }

        private static bool IsAuthenticated(NancyContext context) => !string.IsNullOrEmpty(context.CurrentUser?.UserName);
    }
}

namespace Nancy.Authentication.Forms
{
    public interface IUserMapper
    {
        IUserIdentity GetUserFromIdentifier(Guid identifier, NancyContext context);
    }

    public class FormsAuthenticationConfiguration
    {
        /// <summary>Where a request answered 401 is sent ("~/login").</summary>
        public string RedirectUrl { get; set; }

        public IUserMapper UserMapper { get; set; }
    }

    public static class FormsAuthentication
    {
        internal const string CookieName = "_ncfa";
        private static readonly byte[] Key = NewKey();

        private static byte[] NewKey()
        {
            var key = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(key);
            return key;
        }

        /// <summary>Before each request the cookie's user is looked up; after it, a 401 becomes a redirect to RedirectUrl.</summary>
        public static void Enable(IPipelines pipelines, FormsAuthenticationConfiguration configuration)
        {
            pipelines.BeforeRequest.Add(context =>
            {
                if (context.Request.Cookies.TryGetValue(CookieName, out var cookie) && TryRead(cookie, out var identifier))
                    context.CurrentUser = configuration.UserMapper.GetUserFromIdentifier(identifier, context);
                return null;
            });
            pipelines.AfterRequest.Add(context =>
            {
                if (context.Response.StatusCode == HttpStatusCode.Unauthorized)
                    context.Response = Response.Redirect(configuration.RedirectUrl);
            });
        }

        internal static string Sign(Guid identifier)
        {
            var text = identifier.ToString("N");
            return text + "." + Hash(text);
        }

        private static bool TryRead(string cookie, out Guid identifier)
        {
            identifier = Guid.Empty;
            var parts = Uri.UnescapeDataString(cookie).Split('.');
            return parts.Length == 2 && parts[1] == Hash(parts[0]) && Guid.TryParse(parts[0], out identifier);
        }

        private static string Hash(string text)
        {
            using (var hmac = new HMACSHA256(Key))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    public static class ModuleExtensions
    {
        /// <summary>Sets the signed cookie (a session cookie without an expiry) and redirects.</summary>
        public static Response LoginAndRedirect(this NancyModule module, Guid userIdentifier, DateTime? cookieExpiry = null, string fallbackRedirectUrl = "/")
        {
            var response = Response.Redirect(fallbackRedirectUrl);
            var cookie = FormsAuthentication.CookieName + "=" + FormsAuthentication.Sign(userIdentifier) + "; path=/; HttpOnly";
            if (cookieExpiry.HasValue)
                cookie += "; expires=" + cookieExpiry.Value.ToUniversalTime().ToString("R");
            response.Cookies.Add(cookie);
            return response;
        }

        /// <summary>Clears the cookie and redirects.</summary>
        public static Response LogoutAndRedirect(this NancyModule module, string redirectUrl)
        {
            var response = Response.Redirect(redirectUrl);
            response.Cookies.Add(FormsAuthentication.CookieName + "=; path=/; expires=" + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToString("R"));
            return response;
        }
    }
}
