/*
 * Holds the cloud sign-in and company-file credentials for a client session and turns them into a
 * cache key. Each credential setter clears the memoised key, so GetCacheKey rebuilds it from the
 * current values on its next call; passwords enter the key only as SHA-256 hashes. CloudSignOut
 * clears the credentials and session data, then empties the shared authentication cache and the
 * token caches. Clone copies the credential and URL settings into a new instance.
 */
using System;
using System.Security.Cryptography;
using VALNEVIK.Huxley.ServiceModel.TokenCache;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.ServiceContext;

namespace VALNEVIK.Huxley.ServiceModel
{
    public class CloudContext : ServiceContext, ICloudContext, IServiceContext, ICompanyFileContext, ICloneable
    {
        /// <summary>
        /// Separates the five parts of the cache key built by GetCacheKey.
        /// </summary>
        private const char HashSeparator = '∆';

        private readonly IAuthenticationCache _authenticationCache;

        /// <summary>
        /// Memoised result of GetCacheKey; null means it must be rebuilt. Only the five credential
        /// setters reset it, so changing any other property never changes the key.
        /// </summary>
        private string _hashKey;

        private string _myUsername;
        public string MyUsername
        {
            get { return _myUsername; }
            set
            {
                _myUsername = value;
                _hashKey = null;
            }
        }

        private string _myPassword;
        public string MyPassword
        {
            get { return _myPassword; }
            set
            {
                _myPassword = value;
                _hashKey = null;
            }
        }

        private Guid? _companyFileId;
        public Guid? CompanyFileId
        {
            get { return _companyFileId; }
            set
            {
                _companyFileId = value;
                _hashKey = null;
            }
        }

        private string _companyFileUsername;
        public string CompanyFileUsername
        {
            get { return _companyFileUsername; }
            set
            {
                _companyFileUsername = value;
                _hashKey = null;
            }
        }

        private string _companyFilePassword;
        public string CompanyFilePassword
        {
            get { return _companyFilePassword; }
            set
            {
                _companyFilePassword = value;
                _hashKey = null;
            }
        }

        public Guid? LoginSessionId { get; set; }

        public string LoggedInMyUsername { get; set; }

        public Guid? MyUserId { get; set; }
        public Guid[] MissingCompanyFiles { get; set; }
        public Guid[] UnavailableCompanyFiles { get; set; }
        
        public string ServicesUrl { get; set; }
        public string IdentityProviderUrl { get; set; }

        public CloudContext()
            : this(AuthenticationCache.Instance)
        {
        }

        /// <summary>
        /// Takes the cache that CloudSignOut clears, and fixes the tier mode to CloudService.
        /// </summary>
        internal CloudContext(IAuthenticationCache authenticationCache)
            : base(TierMode.CloudService)
        {
            _authenticationCache = authenticationCache;
        }

        public void CloudSignOut()
        {
            MyUsername = null;
            MyPassword = null;
            LoggedInMyUsername = null;
            CompanyFileId = null;
            CompanyFileUsername = null;
            CompanyFilePassword = null;
            LoggedInMyUsername = null;
            MyUserId = null;
            MissingCompanyFiles = null;
            UnavailableCompanyFiles = null;
            ServicesUrl = null;
            IdentityProviderUrl = null;

            // The credential fields are cleared first, through their setters, so the memoised key
            // is dropped before the shared caches are emptied.
            _authenticationCache.ClearMyDotCache();
            SecurityTokenCacheFactory.ReinitialiseTokenCaches();
        }

        public override string GetCacheKey()
        {
            if (_hashKey != null)
            {
                return _hashKey;
            }

            // Example: user "ann", no passwords, no CompanyFileId and company-file user "bob" give
            // "ann∆∆∆bob∆", since null values format as empty text.
            _hashKey = string.Format(
                "{1}{0}{2}{0}{3}{0}{4}{0}{5}",
                HashSeparator,
                MyUsername,
                GetPasswordHash(MyPassword),
                CompanyFileId,
                CompanyFileUsername,
                GetPasswordHash(CompanyFilePassword));

            return _hashKey;
        }

        private static string GetPasswordHash(string password)
        {
            if (password == null)
            {
                return string.Empty;
            }

            // The password is encoded as UTF-16 bytes and hashed, and the hash bytes are read back
            // as UTF-16 text to give a string for the key; a null password adds nothing to the
            // key.
            var unicode = System.Text.Encoding.Unicode;

            using (var sha256 = SHA256.Create())
            {
                return unicode.GetString(sha256.ComputeHash(unicode.GetBytes(password)));
            }
        }

        public object Clone()
        {
            // Built through the public constructor, so the copy uses AuthenticationCache.Instance,
            // and it starts with no memoised key.
            return new CloudContext
            {
                MyUsername = MyUsername,
                MyPassword = MyPassword,
                LoggedInMyUsername = LoggedInMyUsername,
                MyUserId = MyUserId,
                CompanyFileUsername = CompanyFileUsername,
                CompanyFilePassword = CompanyFilePassword,
                CompanyFileId = CompanyFileId,
                ApplicationLicenceXml = ApplicationLicenceXml,
                ServicesUrl = ServicesUrl,
                IdentityProviderUrl = IdentityProviderUrl
            };
        }
    }
}
