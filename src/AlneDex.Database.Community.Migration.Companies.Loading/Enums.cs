/*
 * Declares two enums whose members get implicit values counting up from zero.
 */
namespace AlneDex.Database.Community.Migration.Companies.Loading
{
    public enum MigrationCountry
    {
        CZ,
        PT,
    }

    /// <summary>
    /// CPV is 0 and CPVSUP is 3, so reordering members changes them.
    /// </summary>
    public enum CategoryType
    {
        CPV,
        VORCAT,
        NIPEZ,
        CPVSUP
    }
}
