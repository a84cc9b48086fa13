/*
 * Holds the four identity strings as plain settable properties. FromApp copies each one from the
 * matching AppConstants value, so callers get an identity matching the running build without
 * setting the fields themselves.
 */
namespace EvneRio
{
    /// <summary>
    /// The identity every crew-center request carries: product, client, edition and version.
    /// </summary>
    public class AcarsClientIdentity
    {
        public string Product { get; set; }

        public string Client { get; set; }

        public string Edition { get; set; }

        public string Version { get; set; }

        public static AcarsClientIdentity FromApp()
        {
            return new AcarsClientIdentity
            {
                Product = AppConstants.ProductName,
                Client = AppConstants.ClientName,
                Edition = AppConstants.Edition,
                Version = AppConstants.AppVersion
            };
        }
    }
}
