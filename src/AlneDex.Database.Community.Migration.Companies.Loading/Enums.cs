namespace AlneDex.Database.Community.Migration.Companies.Loading
{
    public enum MigrationCoutnry
    {
        CZ,
        PT,
    }

    public enum CategoryType
    {
        CPV,
        VORCAT,
        NIPEZ,
        CPVSUP
    }
}
