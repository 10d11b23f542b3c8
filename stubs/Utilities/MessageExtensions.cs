// Stand-in for the product's HTTP header extensions on WCF messages (utilities assembly). The
// headers travel in the message's HttpRequestMessageProperty.
using System.Reflection;
using System.ServiceModel.Channels;

namespace VALNEVIK.Huxley.Utilities
{
    public static class MessageExtensions
    {
        public static void SetHttpHeader(this Message message, string name, string value)
        {
            object property;
            HttpRequestMessageProperty httpRequest;
            if (message.Properties.TryGetValue(HttpRequestMessageProperty.Name, out property))
            {
                httpRequest = (HttpRequestMessageProperty)property;
            }
            else
            {
                httpRequest = new HttpRequestMessageProperty();
                message.Properties.Add(HttpRequestMessageProperty.Name, httpRequest);
            }

            httpRequest.Headers[name] = value;
        }

        public static bool TryGetHttpHeader(this Message message, string name, out string value)
        {
            object property;
            value = null;
            if (message.Properties.TryGetValue(HttpRequestMessageProperty.Name, out property))
            {
                value = ((HttpRequestMessageProperty)property).Headers[name];
            }

            return value != null;
        }

        public static void SetAuthorizationBearerHeader(this Message message, string token)
        {
            message.SetHttpHeader("Authorization", "Bearer " + token);
        }

        public static void SetArlClientUserAgentHeader(this Message message)
        {
            var client = Assembly.GetEntryAssembly() ?? typeof(MessageExtensions).Assembly;
            var name = client.GetName();
            message.SetHttpHeader("User-Agent", string.Format("ArlClient/{0} ({1})", name.Version, name.Name));
        }
    }
}
