/*
 * Install mode: Install skips uninstalling an existing product, while InstallOrUpdate and Update
 * may uninstall it first.
 */
namespace AutoUpdate.Enumerations
{
    public enum InstallTypeEnum
    {
        InstallOrUpdate = 0,
        Install = 1,
        Update = 2
    }
}
