/*
 * Holds the auth token, pilot id and pilot name for a session, each initialised to an empty string
 * rather than null.
 */
namespace EvneRio
{
    public class AuthSession
    {
        public string AuthToken { get; set; }

        public string PilotId { get; set; }

        public string PilotName { get; set; }

        public AuthSession()
        {
            AuthToken = "";
            PilotId = "";
            PilotName = "";
        }
    }
}
