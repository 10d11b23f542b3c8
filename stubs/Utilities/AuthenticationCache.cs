// Stand-in for the product's authentication cache (utilities assembly): user tokens and company
// file login sessions, kept in memory for the life of the process.
using System;
using System.Collections.Concurrent;

namespace VALNEVIK.Huxley.Utilities
{
    public interface IAuthenticationCache
    {
        ITokenInfo GetMyDotToken(string user, string password);

        void Set(string user, string password, ITokenInfo tokenInfo);

        void ClearMyDotCache();

        (Guid? loginSession, ITokenInfo tokenInfo) GetCompanyFileLoginSession(Guid companyFileId, string user, string password);

        void Set(Guid companyFileId, string user, string password, Guid loginSession, ITokenInfo tokenInfo);
    }

    public class AuthenticationCache : IAuthenticationCache
    {
        public static readonly AuthenticationCache Instance = new AuthenticationCache();

        private readonly ConcurrentDictionary<string, ITokenInfo> _myDotTokens = new ConcurrentDictionary<string, ITokenInfo>();
        private readonly ConcurrentDictionary<string, Tuple<Guid, ITokenInfo>> _companyFileSessions = new ConcurrentDictionary<string, Tuple<Guid, ITokenInfo>>();

        public ITokenInfo GetMyDotToken(string user, string password)
        {
            ITokenInfo tokenInfo;
            return _myDotTokens.TryGetValue(Key(user, password), out tokenInfo) ? tokenInfo : null;
        }

        public void Set(string user, string password, ITokenInfo tokenInfo)
        {
            _myDotTokens[Key(user, password)] = tokenInfo;
        }

        public void ClearMyDotCache()
        {
            _myDotTokens.Clear();
        }

        public (Guid? loginSession, ITokenInfo tokenInfo) GetCompanyFileLoginSession(Guid companyFileId, string user, string password)
        {
            Tuple<Guid, ITokenInfo> session;
            if (_companyFileSessions.TryGetValue(Key(companyFileId.ToString(), user, password), out session))
            {
                return (session.Item1, session.Item2);
            }

            return (null, null);
        }

        public void Set(Guid companyFileId, string user, string password, Guid loginSession, ITokenInfo tokenInfo)
        {
            _companyFileSessions[Key(companyFileId.ToString(), user, password)] = Tuple.Create(loginSession, tokenInfo);
        }

        private static string Key(params string[] parts)
        {
            return string.Join("\u0000", parts);
        }
    }
}
