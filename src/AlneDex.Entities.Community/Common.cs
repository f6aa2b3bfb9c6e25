/*
 * Contact entity, read and saved through one shared repository instance.
 */
using Fenlalio.CommonLibrary.Entities;

namespace AlneDex.Entities.Community.Common
{
    public class Contact : BaseEntity
    {
        public static Repository<Contact> Repository { get; } = new Repository<Contact>();
    }
}
