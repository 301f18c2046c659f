/*
 * Seeds people and departments: each user is created or updated in the Oblatec user store and,
 * when a password is given, gets a matching ASP.NET Identity account keyed by email. E2E test
 * users come from a JSON array, get prefixed IDs, a marker type and optional role assignments, and
 * can later be deactivated as a group. The constructor sets the shared current-user accessor to an
 * admin seed user before building UserRoleManager, so role assignments run under that user.
 * Seeding can be repeated, since existing users are updated and existing passwords replaced.
 */
using Microsoft.AspNetCore.Identity;
using Oblatec.Core.Common;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.Utils;
using Oblatec.Infrastructure.Identity;
using Oblatec.Modules.Managers;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

namespace Oblatec.Infrastructure
{
    public class SeedService
    {
        private readonly IDataAccessManager _dam;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly IOblatecUserManager _oblatecUserManager;
        private readonly UserRoleManager _userRoleManager;

        /// <summary>
        /// Marks users created by SeedE2ETestUsers so that DisableE2ETestUsers can find them again.
        /// </summary>
        private const string E2E_TYPE = "E2E-TYPE";

        /// <summary>
        /// Overwrites CurrentUser on the accessor passed in, so other code sharing that accessor
        /// sees the seed user from here on.
        /// </summary>
        public SeedService(IDataAccessManager dam, UserManager<ApplicationUser> userManager, IOblatecUserManager oblatecUserManager, ICurrentUserAccessor currentUserAccessor)
        {
            _dam = dam;
            _userManager = userManager;
            _oblatecUserManager = oblatecUserManager;

            // UserRoleManager requires a current user, creating a seed one for this:
            currentUserAccessor.CurrentUser = new CurrentUser(new User { ID = "SEED-SERVICE", DepartmentID = "SEED-SERVICE", Name = "SEED-SERVICE", Type = "SEED-SERVICE", IsAdmin = true, IsActive = true }, null);

            _userRoleManager = new UserRoleManager(_oblatecUserManager, _dam, currentUserAccessor, null);
        }

        // expects JSON array as:
        // [ { "id": "USER1", "name": "User Usersen", "isAdmin": false, "departmentId": "DPT1", "email": "...",
        //     // optional:
        //     "roles": [ { "name": "DPT1-Employee" }, 
        //                { "name": "DPT1-Project1-TeamMember", "projectIDs": [ "PROJ1" ], "departmentIDs": [ "DPT1" ] } ] } ]
        public async Task<List<User>> SeedE2ETestUsers(JArray users, string password)
        {
            List<User> generatedUsers = new List<User>();
            // A set, so several users in one department add that department once.
            var departments = new HashSet<string>();
            using (var db = _dam.CreateEFContext())
            {
                foreach (var u in users)
                {
                    var user = (JObject)u;
                    // Keys are matched case-insensitively, so "departmentId" in the input matches
                    // the "departmentID" lookup below.
                    var idKey = user.GetValue("id", System.StringComparison.InvariantCultureIgnoreCase);
                    var name = user.GetValue("name", System.StringComparison.InvariantCultureIgnoreCase);
                    var isAdmin = user.GetValue("isAdmin", System.StringComparison.InvariantCultureIgnoreCase);
                    var departmentID = user.GetValue("departmentID", System.StringComparison.InvariantCultureIgnoreCase);
                    var email = user.GetValue("email", System.StringComparison.InvariantCultureIgnoreCase);
 
                    // A missing or empty id throws before anything is written for this user, which
                    // also stops the users after it.
                    if (idKey == null || string.IsNullOrEmpty(idKey.Value<string>()))
                        throw new UserMessageException(ErrorCode.JsonParseError, "At least the ID must be given of a user: " + user?.ToString(), "");
 
                    // Both IDs get the "E2E-TEST-" prefix, e.g. id "USER1" becomes
                    // "E2E-TEST-USER1" and department "DPT1" becomes "E2E-TEST-DPT1"; without a
                    // department the user lands in "E2E-TEST-DEPT".
                    var id = "E2E-TEST-" + idKey.Value<string>();
                    var deptId = "E2E-TEST-" + (departmentID != null ? departmentID.Value<string>() : "DEPT");

                    // A missing name falls back to the prefixed ID, a missing email to that ID
                    // plus "@oblatec.example", and a missing isAdmin to false.
                    var newUser = new User
                    {
                        ID = id,
                        IsActive = true,
                        IsAdmin = isAdmin != null ? isAdmin.Value<bool>() :  false,
                        DepartmentID = deptId,
                        Name = (name != null) ? name.Value<string>() : id,
                        Email = (email != null) ? email.Value<string>() : id + "@oblatec.example",
                        Type = E2E_TYPE
                    };

                    newUser = await CreateOrUpdateUser(newUser, password);
                    generatedUsers.Add(newUser);
                    departments.Add(newUser.DepartmentID);

                    var rolesKey = user.GetValue("roles", System.StringComparison.InvariantCultureIgnoreCase);
                    if (rolesKey != null)
                    {
                        // Project and department IDs inside roles are passed as given, without the
                        // "E2E-TEST-" prefix, while the user is referenced by its prefixed id.
                        var roles = rolesKey.Value<JArray>();
                        foreach (var r in roles)
                        {
                            var role  = (JObject)r;
                            _userRoleManager.AssignUser(new UserRoleModel(
                                role.ValueIC<string>("name"), 
                                id, 
                                null,
                                role.ValuesIC<string>("projectIDs")?.ToList(),
                                role.ValuesIC<string>("departmentIDs")?.ToList()));
                        }
                    }
                }

                // add missing depts as Completed
                var missingDepartments = departments.Where(d => !db.Departments.Any(dept => d == dept.ID));
                // missingDepartments is a lazy query, so each department is checked against the
                // database while the loop runs; the new rows are only saved at SaveChanges below.
                foreach (var d in missingDepartments)
                {
                    db.Departments.Add(new Department { ID = d, Name = d, Status = "Completed" });
                }

                db.SaveChanges();
            }

            // Refresh is given the IDs of every user seeded in this call, after the departments
            // are saved.
            _oblatecUserManager.Refresh(generatedUsers.Select(u => u.ID));
            return generatedUsers;
        }

        /// <summary>
        /// Test users are deactivated, not deleted, so a later seed with the same IDs updates them
        /// again.
        /// </summary>
        public void DisableE2ETestUsers()
        {
            using (var db = _dam.CreateEFContext())
            {
                var users = db.Users.Where(u => u.Type == E2E_TYPE);
                foreach (var u in users) { u.IsActive = false; }
                db.SaveChanges();
                // users is a query, so the IDs are read again when Refresh enumerates them; Type
                // is unchanged by the loop, so the same users match.
                _oblatecUserManager.Refresh(users.Select(u => u.ID));
            }
        }
 
        /// <summary>
        /// Seeds ADMIN (the admin), USER and USER2 in department SCIF, and a CUSTOMER user. The
        /// staff users are updated on repeat runs, but each call adds a new Customer row and points
        /// CUSTOMER at it.
        /// </summary>
        public async Task<List<User>> SeedUsers(string password = "12345678")
        {
            List<User> users = new List<User>();

            User u = new User { ID = "ADMIN", IsActive = true, IsAdmin = true, Name = "Admin", DepartmentID = "SCIF", Email = "seed-admin@oblatec.example" };
            User newAdmin = await CreateOrUpdateUser(u, password);
            users.Add(newAdmin);

            User user = new User { ID = "USER", IsActive = true, DepartmentID = "SCIF", Name = "User Usersen", Email = "seed-user@oblatec.example" };
            User newUser = await CreateOrUpdateUser(user, password);
            users.Add(newUser);

            User user2 = new User { ID = "USER2", IsActive = true, DepartmentID = "SCIF", Name = "User2 Usersen", Email = "seed-user2@oblatec.example" };
            User newUser2 = await CreateOrUpdateUser(user2, password);
            users.Add(newUser2);

            Customer customer;
            using (var db = _dam.CreateEFContext())
            {
                customer = new Customer() { ID = db.CreateID<Customer>() };
                db.Customers.Add(customer);
                db.SaveChanges();
            }

            // Unlike the staff users, the customer user has no department and is tied to the new
            // customer through CustomerID.
            User customerUser = new User { ID = "CUSTOMER", IsActive = true, Name = "Customer Customersen", Email = "seed-customer@oblatec.example", CustomerID = customer.ID };
            User newCustomer = await CreateOrUpdateUser(customerUser, password);
            users.Add(newCustomer);

            return users;
        }

        /// <summary>
        /// Adds department SCIF if it does not exist, so calling it again changes nothing.
        /// </summary>
        public void SeedDeptsAndRLS()
        {
            using (var db = _dam.CreateEFContext())
            {
                if (!db.Departments.Any(x => x.ID == "SCIF"))
                    db.Departments.Add(new Department { ID = "SCIF", Name = "Oblatec", Status="Completed" });

                db.SaveChanges();
            }
        }

        /// <summary>
        /// Find by ID decides between Create and Update, and the user returned by the store
        /// replaces the one passed in. With a null password no Identity account is touched.
        /// </summary>
        private async Task<User> CreateOrUpdateUser(User user, string password = null)
        {
            if (_oblatecUserManager.Find(user.ID) == null)
            {
                user = _oblatecUserManager.Create(user);
            }
            else
            {
                user = _oblatecUserManager.Update(user);
            }
            if (password != null)
            {
                // An account that cannot be set, e.g. for a password the policy refuses, is
                // reported and not counted as seeded.
                var result = await CreateAspNetUser(user.Email, password);
                if (!result.Succeeded)
                    throw new UserMessageException(ErrorCode.INPUT_INVALID, "The account of " + user.Email + " could not be set: " + string.Join(" ", result.Errors.Select(e => e.Description)), "");
            }
            return user;
        }

        /// <summary>
        /// Looks the Identity account up by email. An existing account has its password replaced;
        /// otherwise a new account is created with the email as user name and the email already
        /// confirmed.
        /// </summary>
        private async Task<IdentityResult> CreateAspNetUser(string email, string password)
        {
            var user = await _userManager.FindByEmailAsync(email);

            if (user != null)
            {
                // Identity's AddPasswordAsync fails for an account that already has a password, so
                // the old one is removed first; only the result of adding the new password is
                // returned.
                await _userManager.RemovePasswordAsync(user);
                return await _userManager.AddPasswordAsync(user, password);
            }

            return await _userManager.CreateAsync(new ApplicationUser() { UserName = email, Email = email, EmailConfirmed = true }, password);
        }
    }
}
