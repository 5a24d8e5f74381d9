/*
 * Persists a single User object as JSON in the platform secure store under one fixed key, so each
 * save replaces any earlier user.
 */
using System;
using System.Threading.Tasks;

using Calsafen.B2B.Model;

using Newtonsoft.Json;

using Xamarin.Essentials;

namespace Calsafen.B2B.Services
{
    public class UserService : IUserService
    {
        private const string USER_KEY = "userKey";

        public async Task<User> GetUserAsync()
        {
            String userSerialized = await SecureStorage.GetAsync(USER_KEY);

            // A missing key and an empty stored string both count as no user, so the method
            // returns null.
            if (String.IsNullOrEmpty(userSerialized))
            {
                return null;
            }

            var user = JsonConvert.DeserializeObject<User>(userSerialized);
            return user;
        }

        public Task SaveUserAsync(User user)
        {
            var userSerialized = JsonConvert.SerializeObject(user);

            return SecureStorage.SetAsync(USER_KEY, userSerialized);
        }

        public void RemoveUser()
        {
            SecureStorage.Remove(USER_KEY);
        }
    }
}
