// Services over the users (v_users: instructors and managers) and the countries.
using System;
using System.Collections.Generic;
using System.Linq;
using KravMagaMobile.BLL.Models;
using KravMagaMobile.BLL.Services.interfaces;
using KravMagaMobile.DAL;

namespace KravMagaMobile.BLL.Services
{
    /// <summary>
    /// The helpers take the caller's context, so the entities they return are tracked by the same
    /// context that later saves them.
    /// </summary>
    internal static class UserStore
    {
        public static v_users ById(KravMagaEntities db, int id)
        {
            // When several rows share the id, ordering by USERTYPE before taking the first makes
            // the pick repeatable.
            return db.v_users.Where(u => u.ID == id).OrderBy(u => u.USERTYPE).FirstOrDefault();
        }

        /// <summary>
        /// Returns the tracked managers or instructors entity, or null when there is none.
        /// "Manager" selects km_managers, and any other non-empty type selects km_instructors. A
        /// null or empty type is first resolved through ById.
        /// </summary>
        public static IKmUser Row(KravMagaEntities db, int id, string userType)
        {
            if (string.IsNullOrEmpty(userType))
            {
                var user = ById(db, id);
                if (user == null)
                    return null;
                userType = user.USERTYPE;
            }
            if (userType == "Manager")
                return db.km_managers.FirstOrDefault(m => m.ID == id);
            return db.km_instructors.FirstOrDefault(i => i.ID == id);
        }

        public static User ToUser(KravMagaEntities db, v_users u)
        {
            if (u == null)
                return null;
            // A second lookup by the row's own type reads the default-email fields from the user's
            // table row.
            var row = Row(db, u.ID, u.USERTYPE);
            return new User
            {
                Id = u.ID, FirstName = u.F_NAME, LastName = u.L_NAME, Email = u.EMAIL ?? "", Profile = u.PROFILE_PIC, Role = u.ROLE,
                PaymentStatus = u.OK_DOWNLOAD, UserType = u.USERTYPE, DeviceId = u.DEV_ID,
                DefaultEmail = row != null && row.IS_DEFAULT_EMAIL_ENABLE ? row.DEFAULT_EMAIL ?? "" : ""
            };
        }
    }

    public class AuthService : IAuth
    {
        private readonly KravMagaEntities db = new KravMagaEntities();

        public User Login(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
                return null;
            // Matches both columns by equality in the query. When several rows match, the first by
            // USERTYPE wins, as in UserStore.ById.
            var user = db.v_users.Where(u => u.USERNAME == userName && u.PASSWORD == password).OrderBy(u => u.USERTYPE).FirstOrDefault();
            return UserStore.ToUser(db, user);
        }

        public User GetUser(string email)
        {
            if (string.IsNullOrEmpty(email))
                return null;
            return UserStore.ToUser(db, db.v_users.Where(u => u.EMAIL == email).OrderBy(u => u.USERTYPE).FirstOrDefault());
        }

        public void Release()
        {
            // Disposes the context that every other method of this instance uses, so any later
            // call on the same instance fails.
            db.Dispose();
        }
    }

    public class UsersService : IUsers
    {
        private readonly KravMagaEntities db = new KravMagaEntities();

        public User GetUserById(int id)
        {
            return UserStore.ToUser(db, UserStore.ById(db, id));
        }

        public bool UpdateDeviceId(int userId, string oldDeviceId, string newDeviceId, string userType)
        {
            return Update(UserStore.Row(db, userId, userType), u => u.DEV_ID = newDeviceId);
        }

        public bool UpdateProfilePic(int userId, string userType, string fileName)
        {
            return Update(UserStore.Row(db, userId, userType), u => u.PROFILE_PIC = fileName);
        }

        public bool SaveDefaultEmail(int userId, string email, bool isEnable)
        {
            // Passing a null type makes UserStore.Row look up the user's type from the id.
            return Update(UserStore.Row(db, userId, null), u => { u.DEFAULT_EMAIL = email; u.IS_DEFAULT_EMAIL_ENABLE = isEnable; });
        }

        public bool IsDefaultEmailEnabled(int id, out string email)
        {
            var row = UserStore.Row(db, id, null);
            // The out value is set before the check, so a caller gets the stored address even when
            // the result is false.
            email = row != null ? row.DEFAULT_EMAIL : null;
            return row != null && row.IS_DEFAULT_EMAIL_ENABLE && !string.IsNullOrEmpty(email);
        }

        public bool SaveNotification(Notification notification)
        {
            if (notification == null)
                return false;
            db.km_notification.Add(new km_notification
            {
                UserId = notification.UserId, UserType = notification.UserType, Message = notification.Message,
                PublishedOn = notification.PublishedOn ?? DateTime.Now
            });
            // Returns true when SaveChanges reports at least one written row.
            return db.SaveChanges() > 0;
        }

        public bool SaveFirebaseId(FireBase fireBase)
        {
            if (fireBase == null)
                return false;
            // Inserts or updates by the UserId and UserType pair, so the same id under two types
            // keeps two rows.
            var row = db.km_firebase_data.FirstOrDefault(f => f.UserId == fireBase.UserId && f.UserType == fireBase.UserType);
            if (row == null)
            {
                row = new km_firebase_data { UserId = fireBase.UserId, UserType = fireBase.UserType };
                db.km_firebase_data.Add(row);
            }
            row.DeviceId = fireBase.DeviceId;
            db.SaveChanges();
            return true;
        }

        public FireBase GetFireBaseData(int userId)
        {
            // No ordering is given, so when a user has rows under several types, which row is
            // returned is up to the database. Returns null when there is none.
            return db.km_firebase_data.Where(f => f.UserId == userId)
                .Select(f => new FireBase { DeviceId = f.DeviceId, UserId = f.UserId.Value, UserType = f.UserType }).FirstOrDefault();
        }

        /// <summary>
        /// Applies the change to the tracked row and saves it. A null row returns false without
        /// saving.
        /// </summary>
        private bool Update(IKmUser row, Action<IKmUser> change)
        {
            if (row == null)
                return false;
            change(row);
            db.SaveChanges();
            return true;
        }
    }

    public class CountriesService : ICountries
    {
        private readonly KravMagaEntities db = new KravMagaEntities();

        public List<Country> GetCountries(int lang)
        {
            // Returns the countries of the language, sorted by name.
            return ToCountries(db.v_countries.Where(c => c.LANG == lang));
        }

        public List<Country> GetCountriesByInstructor(int userId, int lang)
        {
            var user = UserStore.ById(db, userId);
            if (user == null)
                return new List<Country>();
            // A manager whose IS_GIT is set gets every country of the language. Everyone else gets
            // only their own country, or an empty list when it has no row for that language.
            var manager = user.USERTYPE == "Manager" ? db.km_managers.FirstOrDefault(m => m.ID == userId) : null;
            if (manager != null && manager.IS_GIT)
                return GetCountries(lang);
            int country = user.COUNTRY;
            return ToCountries(db.v_countries.Where(c => c.LANG == lang && c.ID == country));
        }

        private static List<Country> ToCountries(IQueryable<v_countries> query)
        {
            // Sorting runs in the database, and the mapping runs in memory after ToList.
            return query.OrderBy(c => c.NAME).ToList()
                .Select(c => new Country { Id = c.ID, LandId = c.LAND_ID, Name = c.NAME, Abv = c.ABV, FileName = c.FILE_NAME }).ToList();
        }
    }
}
