/*
 * Declares users with their accesses and migrated company links, a repository query for users that
 * carry an OldId, an access repository, the user migration document and the company–user
 * membership link. UserAccessRepository gets accesses through the stored user, not through its own
 * items. Each Generated base holds a single static repository shared by all callers.
 */
using System.Linq;
using AlneDex.Entities.Community.Certificatekb;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities;

namespace AlneDex.Entities.Community.Users
{
    public abstract class UserGenerated : BaseEntity
    {
        public static UserRepository Repository { get; } = new UserRepository();
    }

    public class User : UserGenerated
    {
        public string OldId { get; set; }

        public string Code { get; set; }

        public string CompleteName { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// Starts empty, as does ListToMigration, so a new user has no accesses rather than a null
        /// list.
        /// </summary>
        public EntityList<UserAccess> UsersAccess { get; set; } = new EntityList<UserAccess>();

        public EntityList<ListToMigration> ListToMigration { get; set; } = new EntityList<ListToMigration>();
    }

    public class UserRepository : Repository<User>
    {
        public PagedList<GetAllUsersWithOldIdQueryResultSet> GetAllUsersWithOldId()
        {
            var result = new PagedList<GetAllUsersWithOldIdQueryResultSet>();
            // Only users whose OldId is null are left out. The rest are projected to Id, OldId and
            // Code in GetAll order and appended to the paged list.
            result.AddRange(GetAll().Where(u => u.OldId != null).Select(u => new GetAllUsersWithOldIdQueryResultSet
            {
                Id = u.Id,
                OldId = u.OldId,
                Code = u.Code
            }));
            return result;
        }
    }

    public class GetAllUsersWithOldIdQueryResultSet
    {
        public long Id { get; set; }

        public string OldId { get; set; }

        public string Code { get; set; }
    }

    public abstract class UserAccessGenerated : BaseEntity
    {
        public static UserAccessRepository Repository { get; } = new UserAccessRepository();
    }

    public class UserAccess : UserAccessGenerated
    {
        public AccessTypesEnum AccessType { get; set; }

        /// <summary>
        /// The certificate is held both as an Id and as an object, and nothing here keeps the two
        /// in step.
        /// </summary>
        public long? CertificateId { get; set; }

        public BusinessCertificate Certificate { get; set; }
    }

    public class UserAccessRepository : Repository<UserAccess>
    {
        /// <summary>
        /// The accesses of the stored user; they are kept with the user.
        /// </summary>
        public EntityList<UserAccess> ByUserUsersAccess(long userId)
        {
            // Reads the accesses from the user fetched by GetById and does not consult this
            // repository's own stored items. An access saved only through UserAccess.Repository
            // therefore does not show up here.
            return UserGenerated.Repository.GetById(userId).UsersAccess;
        }
    }

    /// <summary>
    /// There is one member, so a new UserAccess defaults to Certificate.
    /// </summary>
    public enum AccessTypesEnum
    {
        Certificate
    }

    /// <summary>
    /// A document exported from the old system: users, with their accesses or their companies.
    /// </summary>
    public class UsersToMigration : BaseEntity
    {
        public EntityList<User> UserList { get; set; } = new EntityList<User>();
    }

    /// <summary>
    /// A user's company in the old system: CompanyId is the company's LogicalId.
    /// </summary>
    public class ListToMigration : BaseEntity
    {
        public string CompanyId { get; set; }

        /// <summary>
        /// Flags this entry as the user's main one for that company.
        /// </summary>
        public bool MainUser { get; set; }
    }

    public abstract class MembershipGenerated : BaseEntity
    {
        public static Repository<Membership> Repository { get; } = new Repository<Membership>();
    }

    public class Membership : MembershipGenerated
    {
        /// <summary>
        /// Company and user are linked by Id only, not by entity reference.
        /// </summary>
        public long CompanyId { get; set; }

        public long UserId { get; set; }
    }
}
