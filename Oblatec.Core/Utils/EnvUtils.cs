using System;

namespace Oblatec.Core.Utils
{
    /// <summary>
    /// The hosting environment by its ASP.NET Core name: Development, SDK, OnPremises or Production.
    /// The start sets the name; until then it comes from ASPNETCORE_ENVIRONMENT.
    /// </summary>
    public static class EnvUtils
    {
        public static string EnvironmentName { get; set; } = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production";

        public static bool IsDevelopmentEnvironment => Is("Development");
        public static bool IsSdkEnvironment => Is("SDK");
        public static bool IsOnPremisesEnvironment => Is("OnPremises");
        public static bool IsProductionEnvironment => Is("Production");

        private static bool Is(string name) => string.Equals(EnvironmentName, name, StringComparison.OrdinalIgnoreCase);
    }
}
