/*
 * Connects Nancy forms authentication to the application's user store. Login turns credentials
 * into an admin's Guid code, and each later request turns that code back into an identity whose
 * only claim is the user's role name.
 */
using System;
using System.Collections.Generic;
using Nancy.Authentication.Forms;
using Nancy.Security;
using Nancy;
using System.Runtime.CompilerServices;

using Prisanix.Users;

namespace Prisanix.Host.Http
{
    public class UserMapper : IUserMapper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IUserIdentity GetUserFromIdentifier(Guid identifier, NancyContext context)
        {
            var user = KApp.Context.Users.GetUserByCode(identifier);
            if(user == null)
            {
                // An unknown code yields no identity, so the request is treated as
                // unauthenticated.
                return null;
            }

            return new UserIdentity { UserName = user.Name, Claims = new[] { user.Role.Name } };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Guid? ValidateUser(string username, string password)
        {
            
            // CurrentUser is read only after Login returns true, and a Guid comes back only for
            // admins.
            if (KApp.Context.Users.Login(username, password) && KApp.Context.Users.CurrentUser.IsAdmin())
                return KApp.Context.Users.CurrentUser.Code;
            
            return null;
        }
    }

    /// <summary>
    /// Plain data holder Nancy reads for the current user's name and claims.
    /// </summary>
    public class UserIdentity : IUserIdentity
    {
        public string UserName { get; set; }

        public IEnumerable<string> Claims { get; set; }
    }
}
