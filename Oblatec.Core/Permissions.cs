/*
 * Holds permission definitions grouped by area; projects define a single permission for creating
 * projects.
 */
namespace Oblatec.Core
{
    public static class Permissions
    {
        public static class Projects
        {
            public static Permission Create = new Permission("Projects", "Project.Create", "Create Projects", "Users with this permission can create projects.");
        }
    }
}
