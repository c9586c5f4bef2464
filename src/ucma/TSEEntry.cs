/*
 * Looks up the trusted application settings for an application name and stores them in public
 * properties. GetTSE clears ReasonFailure, picks a pool through getApplicationServerPool, which
 * queries pools with getApplicationPools and may prefer one named by the applicationPool app
 * setting, then reads the pool's first trusted service for GRUU, FQDN and port and its first
 * contact for display name and SIP URI. The helpers signal failure by logging and returning null;
 * getApplicationPools also sets ReasonFailure when the error text points to an unreachable server
 * or domain. The properties hold fresh values only after GetTSE returns true, and the contact
 * fields may stay unset even then.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Management;
using System.Linq;
using ApplicationProvisioning;
using log4net;

namespace com.siemens.symphonia.ucma
{
    public class TSEEntry
    {
        /// <summary>
        /// Within this class ReasonFailure is only ever set to an empty string or to this text.
        /// </summary>
        public const string RPC_SERVER_UNAVAILABLE = "RPC server is unavailable";
        /// <summary>
        /// These are matched as substrings of system error messages, so matching depends on the
        /// exact wording of those messages.
        /// </summary>
        private const string DOMAIN_UNAVAILABLE = "The specified domain either does not exist or could not be contacted";
        private const string LOCAL_ERROR = "local error has occurred";

        private static readonly ILog m_logger = LogManager.GetLogger(typeof(TSEEntry).FullName);
        public String ContactGruu { get; set; }
        public int ApplicationPort { get; set; }
        public String ApplicationFQDN { get; set; }
        public String ApplicationDisplayName { get; set; }
        public String ApplicationContactUri { get; set; }

        /// <summary>
        /// Empty after GetTSE unless the pool query failed with one of the connectivity messages
        /// above.
        /// </summary>
        public String ReasonFailure { get; set; }

        /// <summary>
        /// Returns true once a pool and its trusted service are found, even without a contact; on
        /// false only ReasonFailure is reset, and the other properties keep whatever an earlier
        /// call stored.
        /// </summary>
        public bool GetTSE(String appName)
        {
            // Cleared first so a failure text from a previous call does not survive into this one.
            ReasonFailure = "";
            TrustedApplicationPool applicationPool = getApplicationServerPool(appName);
            if (null != applicationPool)
            {
                // Fetched again for the chosen pool even if getApplicationServerPool already read
                // it while matching FQDNs.
                TrustedService trustedService = getTrustedService(applicationPool);
                if (null != trustedService)
                {
                    ContactGruu = trustedService.Gruu;
                    ApplicationFQDN = trustedService.Fqdn;
                    ApplicationPort = trustedService.Port;
                    m_logger.Debug("GetTSE: TSE Contact Gruu = " + ContactGruu);
                    m_logger.Debug("GetTSE: TSE Application FQDN = " + ApplicationFQDN);
                    m_logger.Debug("GetTSE: TSE Application Port = " + ApplicationPort.ToString());

                    // A missing contact is only logged; GetTSE still returns true, with display
                    // name and contact URI left unchanged.
                    Contact ucwaContact = getContact(applicationPool);
                    if (null != ucwaContact)
                    {
                        ApplicationDisplayName = ucwaContact.DisplayName;
                        ApplicationContactUri = ucwaContact.SipUri;
                        m_logger.Debug("GetTSE: TSE Application Display name = " + ApplicationDisplayName);
                        m_logger.Debug("GetTSE: TSE Application Contact uri = " + ApplicationContactUri);
                    }
                    else
                    {
                        m_logger.Error("GetTSE: No contact found for " + appName);
                    }
                    return true;
                }
                else
                {
                    m_logger.Error("GetTSE: Trusted service not found for " + appName);
                    return false;
                }
            }
            else
            {
                m_logger.Error("GetTSE: Application Pool not found for " + appName);
                return false;
            }
        }

        /// <summary>
        /// Obtains (the first) configured application server pool on the local machine that is related to a given application name.
        /// </summary>
        /// <param name="appName">The name of the associated Application.</param>
        /// <returns>TrustedApplicationPool or null if no pool found.</returns>
        private TrustedApplicationPool getApplicationServerPool(String appName)
        {
            // Example: with applicationPool set to the FQDN of the second pool's trusted service,
            // that pool is returned; with the setting missing, empty or unmatched, or if the
            // search throws, the first pool is returned.
            ICollection<TrustedApplicationPool> applicationPools = getApplicationPools(appName);
            if (null != applicationPools && applicationPools.Count > 0)
            {
                // We assume there is only one Application Pool with a related Application specified.
                TrustedApplicationPool appPool = null;
                try
                {
                    // Reads the applicationPool key from the application configuration file.
                    String appServerFQDN = ConfigurationSettings.AppSettings["applicationPool"];
                    if (appServerFQDN != null && appServerFQDN.Length > 0)
                    {
                        // find application server pool with specified FQDN in App.config
                        foreach (TrustedApplicationPool pool in applicationPools)
                        {
                            // The first pool whose trusted service Fqdn equals the setting wins;
                            // String.Equals compares ordinally, so case must match.
                            TrustedService trustedService = getTrustedService(pool);
                            // getTrustedService returns null on failure; that pool is skipped.
                            if (trustedService != null && trustedService.Fqdn.Equals(appServerFQDN))
                            {
                                return pool;
                            }
                        }
                    }
                    // No match was found, so the first pool is used, which may not be the
                    // configured one.
                    appPool = applicationPools.ElementAt(0);
                }
                catch (Exception)
                {
                    // Any exception during the search, including reading the configuration, also
                    // falls back to the first pool instead of failing.
                    appPool = applicationPools.ElementAt(0);
                }

                return appPool;
            }
            return null;
        }

        /// <summary>
        /// Queries the WMI Object by the specified application name and retrieves the Trusted Application pools.
        /// </summary>
        /// <param name="appName">The name of the associated Application</param>
        /// <returns>ICollection TrustedApplicationPool or null on any error</returns>
        private ICollection<TrustedApplicationPool> getApplicationPools(String appName)
        {
            // The catches only record the exception and a readable message; logging and the null
            // return happen in one place below.
            Exception exception = null;
            String errorMessage = string.Empty;
            ICollection<TrustedApplicationPool> trustedApplicationPools = null;
            try
            {
                trustedApplicationPools = TrustedApplicationPool.GetApplication(appName);
            }
            catch (ManagementException e)
            {
                exception = e;
                if (e.ErrorCode == ManagementStatus.InvalidClass)
                {
                    errorMessage = "getApplicationPools: The WMI classes for trusted applications were not found.";
                }
                else
                {
                    errorMessage = e.Message;
                }
            }
            catch (COMException e)
            {
                exception = e;
                // Converts the COM HRESULT into the matching .NET exception only to borrow its
                // message text.
                errorMessage = Marshal.GetExceptionForHR(e.ErrorCode).Message;
            }
            catch (Exception e)
            {
                // Other exceptions leave errorMessage empty, so they are logged with
                // exception.Message and never set ReasonFailure.
                exception = e;
            }
            if (exception != null)
            {
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    m_logger.Error("getApplicationPools: Error encountered in querying for trusted applications. \n\n" + errorMessage);
                    // Example: a message containing "RPC server is unavailable", the domain text
                    // or the local-error text sets ReasonFailure to RPC_SERVER_UNAVAILABLE; any
                    // other message leaves it empty. Contains is case-sensitive.
                    if (errorMessage.Contains(TSEEntry.RPC_SERVER_UNAVAILABLE) || errorMessage.Contains(DOMAIN_UNAVAILABLE) || errorMessage.Contains(LOCAL_ERROR))
                    {
                        ReasonFailure = TSEEntry.RPC_SERVER_UNAVAILABLE;
                    }
                }
                else
                {
                    m_logger.Error("getApplicationPools: Error encountered in querying for trusted applications. \n\nException = " + exception.Message);
                }
                return null;
            }
            return trustedApplicationPools;
        }

        /// <summary>
        /// Gets the application server trusted service of the Application Pool that represents an instance of the application to be trusted.
        /// </summary>
        /// <returns>TrustedService or null if anything fails, i.e. no TrustedService found</returns>
        private TrustedService getTrustedService(TrustedApplicationPool trustedPool)
        {
            Exception exception = null;
            String errorMessage = string.Empty;
            TrustedService trustedService = null;
            try
            {
                // Only the first trusted service is used; an empty collection makes ElementAt
                // throw, and the catches below turn that into a null result.
                trustedService = trustedPool.ApplicationServerTrustedServices.ElementAt(0);
            }
            catch (InvalidOperationException e)
            {
                exception = e;
                errorMessage = e.Message;
            }
            catch (ArgumentOutOfRangeException e)
            {
                exception = e;
                errorMessage = e.Message;
            }
            catch (ManagementException e)
            {
                exception = e;
                errorMessage = e.Message;
            }
            catch (COMException e)
            {
                exception = e;
                errorMessage = Marshal.GetExceptionForHR(e.ErrorCode).Message;
            }
            // Same collect-then-report pattern as getApplicationPools, but ReasonFailure is not
            // touched.
            if (exception != null)
            {
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    m_logger.Error("getTrustedService: Could not get trusted service. \n\n" + errorMessage);
                }
                else
                {
                    m_logger.Error("getTrustedService: Could not get trusted service. \n\nException = " + exception.Message);
                }
                return null;
            }
            return trustedService;
        }

        /// <summary>
        /// Gets the first Contact assigned to the pool
        /// </summary>
        private Contact getContact(TrustedApplicationPool Pool)
        {
            Contact contact = null;
            ICollection<Contact> contactList;
            contactList = Pool.Contacts;
            // A null or empty contact list yields null rather than an exception.
            if (null != contactList && contactList.Count > 0)
            {
                contact = contactList.ElementAt(0);

            }
            return contact;
        }
    }
}
