using System.Collections.Generic;

namespace PerfMonitor
{
    /// <summary>
    /// Class for managing mapping of Application states to Error Code and Error Messages
    /// </summary>
    internal class ErrorCodeManager
    {
        /// <summary>
        /// Only codes listed in PopulateErrorCodes carry a stored message; any other code gets an
        /// empty message.
        /// </summary>
        private Dictionary<int, IErrorCodeStatus> errorCodes = new Dictionary<int, IErrorCodeStatus>();

        /// <summary>
        /// Initializes a new instance of the ErrorCodeManager Class and adds the state to error code mapping
        /// </summary>
        public ErrorCodeManager()
        {
            PopulateErrorCodes();
        }

        /// <summary>
        /// Gets error status (error code, error message) for the specified error code.
        /// </summary>
        /// <param name="errCode">Error code for which we have to find the status</param>
        /// <returns>IErrorCodeStatus instance containing error code and error message</returns>
        public IErrorCodeStatus GetErrorCodeStatus(int errCode)
        {
            IErrorCodeStatus errCodeStatus;
            // Unknown codes still return a status carrying the requested code with an empty
            // message, never null.
            if (!errorCodes.TryGetValue(errCode, out errCodeStatus))
            {
                errCodeStatus = new ErrorCodeStatus(errCode, string.Empty);
            }

            return errCodeStatus;
        }

        /// <summary>
        /// Pass error code and get error message (reason)
        /// </summary>
        /// <param name="errCode">Error code for which user wants to find the reason</param>
        /// <returns>Error message(reason) for the specified error code</returns>
        public string GetErrorCodeReason(int errCode)
        {
            IErrorCodeStatus errCodeStatus = this.GetErrorCodeStatus(errCode);
            return errCodeStatus.Message;
        }

        /// <summary>
        /// Maps the state to the respective error code
        /// </summary>
        /// <param name="state">state code of the WindowsService, WebSite, ApplicationPool</param>
        /// <param name="category">state code indicates the state of WindowsService, WebSite, ApplicationPool. category tells which of these 3 is used</param>
        /// <returns>Error code matching the specified state code and category</returns>
        public int GetErrorCode(int state, string category)
        {
            // 20020 is the fallback for any category other than "w3svc", "ApplicationPools" or
            // "Sites"; the match is case sensitive.
            int err_code = 20020;
            switch (category)
            {
                case "w3svc":
                    err_code = this.GetServiceErrorCode(state);
                    break;

                case "ApplicationPools":
                    err_code = this.GetAppPoolErrorCode(state);
                    break;

                case "Sites":
                    err_code = this.GetSiteErrorCode(state);
                    break;

                default:
                    break;
            }

            return err_code;
        }

        /// <summary>
        /// Maps the state to the respective error code
        /// </summary>
        /// <param name="wasStatus">Status code of the Windows Process Activation Service</param>
        /// <param name="w3svcStatus">Status code of the World Wide Web Publishing service</param>
        /// <param name="siteStatus">Status code of the Web Site hosted in IIS</param>
        /// <param name="appPoolStatus">Status code of the Application Pool on which the web site runs</param>
        /// <param name="workerProcessStatus">Worker process state</param>
        /// <returns>Error Code matching the specified state codes</returns>
        public int GetApplicationErrorCode(int wasStatus, int w3svcStatus, int siteStatus, int appPoolStatus, int workerProcessStatus)
        {
            int err_code = 20020;
            if (wasStatus == 0)
            {
                err_code = 21003;
            }
            else if (w3svcStatus == 0)
            {
                err_code = 20003;
            }
            else if (appPoolStatus == 0)
            {
                err_code = 20007;
            }
            else if (siteStatus == 0)
            {
                err_code = 20011;
            }
            else if (workerProcessStatus == 0)
            {
                err_code = 20013;
            }
            else
            {
                // Reached only when all five statuses are nonzero.
                err_code = 20012;
            }
            
            return err_code;
        }

        /// <summary>
        /// Maps the state to the respective error code
        /// </summary>
        /// <param name="serviceCode">state code of the WindowsService</param>
        /// <returns>Error code matching the specified state code and category</returns>
        private int GetServiceErrorCode(int serviceCode)
        {
            int err_code = 20020;
            // Service states are grouped in pairs onto four codes; any state outside 1 to 7 yields
            // 20020.
            switch (serviceCode)
            {
                case 2:
                case 5:
                    err_code = 20000;
                    break;

                case 4:
                    err_code = 20001;
                    break;

                case 1:
                case 7:
                    err_code = 20003;
                    break;

                case 3:
                case 6:
                    err_code = 20002;
                    break;

                default:
                    break;
            }

            return err_code;
        }

        /// <summary>
        /// Gets AppPoolErrorCode 
        /// </summary>
        /// <param name="appPoolStatus"></param>
        /// <param name="w3svcStatus"></param>
        /// <param name="wasStatus"></param>
        /// <returns></returns>
        public int GetAppPoolErrorCode(int appPoolStatus, int w3svcStatus, int wasStatus)
        {
            // status of WAS troubleshoot else status of W3Svc trouble shoot else appPool status
            if (wasStatus == 0)
            {
                return 21003;
            }

            if (w3svcStatus == 0)
            {
                return 20003;
            }

            // Reached only when both WAS and W3svc statuses are nonzero, so the pool's own state
            // decides.
            return this.GetErrorCode(appPoolStatus, "ApplicationPools");
        }

        /// <summary>
        /// Maps the state to the respective error code
        /// </summary>
        /// <param name="appPoolStatus">state code of the ApplicationPool</param>
        /// <returns>Error code matching the specified state code and category</returns>
        private int GetAppPoolErrorCode(int appPoolStatus)
        {
            int err_code = 20020;
            // Pool states 0 to 3 map in order onto 20004 to 20007; anything else yields 20020.
            switch (appPoolStatus)
            {
                case 0:
                    err_code = 20004;
                    break;

                case 1:
                    err_code = 20005;
                    break;

                case 2:
                    err_code = 20006;
                    break;

                case 3:
                    err_code = 20007;
                    break;

                default:
                    break;
            }

            return err_code;
        }

        public int GetHttpSiteErrorCode(int siteStatus, int w3svcStatus, int wasStatus)
        {
            // status of WAS troubleshoot else status of W3Svc trouble shoot else site status
            if (wasStatus == 0)
            {
                return 21003;
            }

            if (w3svcStatus == 0)
            {
                return 20003;
            }

            // Reached only when both WAS and W3svc statuses are nonzero, so the site's own state
            // decides.
            return this.GetErrorCode(siteStatus, "Sites");
        }

        /// <summary>
        /// Maps the state to the respective error code
        /// </summary>
        /// <param name="siteStatus">state code of the WebSite</param>
        /// <returns>Error code matching the specified state code and category</returns>
        private int GetSiteErrorCode(int siteStatus)
        {
            int err_code = 20020;
            // Site states 0 to 3 map in order onto 20008 to 20011; anything else yields 20020.
            switch (siteStatus)
            {
                case 0:
                    err_code = 20008;
                    break;

                case 1:
                    err_code = 20009;
                    break;

                case 2:
                    err_code = 20010;
                    break;

                case 3:
                    err_code = 20011;
                    break;

                default:
                    break;
            }

            return err_code;
        }

        /// <summary>
        /// Populates the state to ErrorCodeManager mapping and specific instances of ErrorCodeMessage
        /// </summary>
        private void PopulateErrorCodes()
        {
            // W3svc states
            if (!errorCodes.ContainsKey(20001))
            {
                errorCodes.Add(20001, new ErrorCodeStatus(20001, string.Empty));
            }

            // Application pool states
            if (!errorCodes.ContainsKey(20005))
            {
                errorCodes.Add(20005, new ErrorCodeStatus(20005, string.Empty));
            }

            // Site states
            if (!errorCodes.ContainsKey(20009))
            {
                errorCodes.Add(20009, new ErrorCodeStatus(20009, string.Empty));
            }

            // Worker Process
            if (!errorCodes.ContainsKey(20012))
            {
                errorCodes.Add(20012, new ErrorCodeStatus(20012, string.Empty));
            }

            // Worker Process Idle
            if (!errorCodes.ContainsKey(20013))
            {
                errorCodes.Add(20013, new ErrorCodeStatus(20013, "Application Idle"));
            }

            // partial check - some service not running
            if (!errorCodes.ContainsKey(20003))
            {
                errorCodes.Add(20003, new ErrorCodeStatus(20003, "World Wide Web publishing service is stopped"));
            }

            if (!errorCodes.ContainsKey(20007))
            {
                errorCodes.Add(20007, new ErrorCodeStatus(20007, "Application pool is stopped"));
            }

            if (!errorCodes.ContainsKey(20011))
            {
                errorCodes.Add(20011, new ErrorCodeStatus(20011, "Site is stopped"));
            }

            if (!errorCodes.ContainsKey(20015))
            {
                errorCodes.Add(20015, new ErrorCodeStatus(20015, "Worker process not running"));
            }

            if (!errorCodes.ContainsKey(20020))
            {
                errorCodes.Add(20020, new ErrorCodeStatus(20020, "Unknown error occured"));
            }

            if (!errorCodes.ContainsKey(21003))
            {
                errorCodes.Add(21003, new ErrorCodeStatus(21003, "Windows Process Activation service is stopped"));
            }          
        }
    }
}
