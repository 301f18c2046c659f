/*
 * Names authorization policies as string constants, each equal to its own identifier through
 * nameof.
 */
namespace Oblatec.Core
{
    public static class Policies
    {
        public const string IS_ADMIN = nameof(IS_ADMIN);
        public const string ALLOW_NO_CURRENT_USER = nameof(ALLOW_NO_CURRENT_USER);
        public const string IS_ADMIN_OR_DATA_MANAGER = nameof(IS_ADMIN_OR_DATA_MANAGER);
    }
}
