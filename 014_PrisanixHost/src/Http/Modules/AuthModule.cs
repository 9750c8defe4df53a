/*
 * Serves the login form and handles sign-in and sign-out with Nancy forms authentication. A posted
 * form is checked through UserMapper.ValidateUser. On failure the form is shown again with the
 * entered name and an error flag. On success the auth cookie is set and the user is redirected to
 * the site root.
 */
using System;
using Nancy;
using Nancy.Authentication.Forms;
using System.Runtime.CompilerServices;

namespace Prisanix.Host.Http.Modules
{
    public class AuthModule : NancyModule
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AuthModule()
        {
            Get["/login"] = x => LoginView();
            Post["/login"] = x => LoginUser();
            Get["/logout"] = x => Logout();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private dynamic LoginView(string username = null, bool rememberMe = true, bool error = false)
        {
            dynamic model = new System.Dynamic.ExpandoObject();
            model.Username = username;
            model.RememberMe = rememberMe;
            model.ValidationError = error;

            return View["login", model];

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private dynamic LoginUser()
        {
            var username = (string)Request.Form.Username;
            var password = (string)Request.Form.Password;
            var rememberMe = (bool)Request.Form.RememberMe;

            var userGuid = Host.Http.UserMapper.ValidateUser(username, password);

            // A null Guid covers both wrong credentials and a valid user who is not an admin.
            if (userGuid == null)
                return LoginView(username, rememberMe, true);

            // A null expiry leaves the cookie without an expiry date. With rememberMe it lasts one
            // month from now.
            DateTime? expiry = null;
            if (rememberMe)
                expiry = DateTime.Now.AddMonths(1);

            return this.LoginAndRedirect(userGuid.Value, expiry, "~/");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private dynamic Logout()
        {
            return this.LogoutAndRedirect("~/login");
        }
    }
}
