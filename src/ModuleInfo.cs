/*
 * Holds the module's name as a compile-time constant.
 */
namespace MIRIVO.Bg.EdnaModule
{
    public static class ModuleInfo { public const string ModuleName = "EdnaModule"; }
}
