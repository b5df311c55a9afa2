/*
 * A platform description with its Id, Name and the id of its base platform, plus fixed identifiers
 * for known platform kinds. These are static readonly Guids, so callers compare against them
 * instead of repeating literals, and each one is created once when the type is first used.
 */
using System;

namespace velrofen.client
{
    public class Platform
    {
        public static readonly Guid UnspecifiedPlatformId = new Guid("00000000-0000-0000-0000-000000000000");
        public static readonly Guid LinuxPlatformId = new Guid("43a54a6d-1ba3-4b98-a2eb-552e03c60766");
        public static readonly Guid CiscoPlatformId = new Guid("2ac3b44b-eb5f-43d6-a115-43c2662875f7");
        public static readonly Guid WindowsPlatformId = new Guid("d07c4352-ea1a-44a2-8fe8-6f198ec1119f");
        public static readonly Guid ActiveDirectoryPlatformId = new Guid("d6a07d9c-4b2e-4430-8c5b-401724dce933");
        public static readonly Guid WebsitePlatformId = new Guid("88aaaa60-49dd-4d6b-9fa9-392b5ba11ed8");
        public static readonly Guid AzureAdPlatformId = new Guid("319034e0-f7eb-4261-8624-c55a086528fc");
        public static readonly Guid SecretVaultPlatformId = new Guid("4cc424cd-5f77-4a4a-b55b-cd6237ce8ac8");

        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid BasePlatformId { get; set; }
    }
}
