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
            return this.GetErrorCodeStatus(errCode).Message;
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
            int errorCode = ErrorCodeConstants.UNKNOWN_ERROR_CODE;
            switch (category)
            {
                case "w3svc":
                    errorCode = this.GetServiceErrorCode(state);
                    break;

                case "ApplicationPools":
                    errorCode = this.GetAppPoolErrorCode(state);
                    break;

                case "Sites":
                    errorCode = this.GetSiteErrorCode(state);
                    break;

                default:
                    break;
            }

            return errorCode;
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
            int errorCode = ErrorCodeConstants.UNKNOWN_ERROR_CODE;
            if (wasStatus == 0)
            {
                errorCode = ErrorCodeConstants.WAS_STOPPED;
            }
            else if (w3svcStatus == 0)
            {
                errorCode = ErrorCodeConstants.W3SVC_STOPPED;
            }
            else if (appPoolStatus == 0)
            {
                errorCode = ErrorCodeConstants.APPPOOL_STOPPED;
            }
            else if (siteStatus == 0)
            {
                errorCode = ErrorCodeConstants.SITE_STOPPED;
            }
            else if (workerProcessStatus == 0)
            {
                errorCode = ErrorCodeConstants.APPLICATION_IDLE;
            }
            else
            {
                // Reached only when all five statuses are nonzero.
                errorCode = ErrorCodeConstants.APPLICATION_RUNNING;
            }
            
            return errorCode;
        }

        /// <summary>
        /// Maps the state to the respective error code
        /// </summary>
        /// <param name="serviceCode">state code of the WindowsService</param>
        /// <returns>Error code matching the specified state code and category</returns>
        private int GetServiceErrorCode(int serviceCode)
        {
            int errorCode = ErrorCodeConstants.UNKNOWN_ERROR_CODE;
            // Service states are grouped in pairs onto four codes; any state outside 1 to 7 yields
            // 20020.
            switch (serviceCode)
            {
                case ErrorCodeConstants.SERVICE_STARTING:
                case ErrorCodeConstants.SERVICE_CONTINUING:
                    errorCode = ErrorCodeConstants.W3SVC_STARTING;
                    break;

                case ErrorCodeConstants.SERVICE_STARTED:
                    errorCode = ErrorCodeConstants.W3SVC_RUNNING;
                    break;

                case ErrorCodeConstants.SERVICE_STOPPED:
                case ErrorCodeConstants.SERVICE_PAUSED:
                    errorCode = ErrorCodeConstants.W3SVC_STOPPED;
                    break;

                case ErrorCodeConstants.SERVICE_STOPPING:
                case ErrorCodeConstants.SERVICE_PAUSING:
                    errorCode = ErrorCodeConstants.W3SVC_STOPPING;
                    break;

                default:
                    break;
            }

            return errorCode;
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
                return ErrorCodeConstants.WAS_STOPPED;
            }

            if (w3svcStatus == 0)
            {
                return ErrorCodeConstants.W3SVC_STOPPED;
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
            int errorCode = ErrorCodeConstants.UNKNOWN_ERROR_CODE;
            // Pool states 0 to 3 map in order onto 20004 to 20007; anything else yields 20020.
            switch (appPoolStatus)
            {
                case ErrorCodeConstants.STARTING:
                    errorCode = ErrorCodeConstants.APPPOOL_STARTING;
                    break;

                case ErrorCodeConstants.STARTED:
                    errorCode = ErrorCodeConstants.APPPOOL_RUNNING;
                    break;

                case ErrorCodeConstants.STOPPING:
                    errorCode = ErrorCodeConstants.APPPOOL_STOPPING;
                    break;

                case ErrorCodeConstants.STOPPED:
                    errorCode = ErrorCodeConstants.APPPOOL_STOPPED;
                    break;

                default:
                    break;
            }

            return errorCode;
        }

        public int GetHttpSiteErrorCode(int siteStatus, int w3svcStatus, int wasStatus)
        {
            // status of WAS troubleshoot else status of W3Svc trouble shoot else site status
            if (wasStatus == 0)
            {
                return ErrorCodeConstants.WAS_STOPPED;
            }

            if (w3svcStatus == 0)
            {
                return ErrorCodeConstants.W3SVC_STOPPED;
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
            int errorCode = ErrorCodeConstants.UNKNOWN_ERROR_CODE;
            // Site states 0 to 3 map in order onto 20008 to 20011; anything else yields 20020.
            switch (siteStatus)
            {
                case ErrorCodeConstants.STARTING:
                    errorCode = ErrorCodeConstants.SITE_STARTING;
                    break;

                case ErrorCodeConstants.STARTED:
                    errorCode = ErrorCodeConstants.SITE_RUNNING;
                    break;

                case ErrorCodeConstants.STOPPING:
                    errorCode = ErrorCodeConstants.SITE_STOPPING;
                    break;

                case ErrorCodeConstants.STOPPED:
                    errorCode = ErrorCodeConstants.SITE_STOPPED;
                    break;

                default:
                    break;
            }

            return errorCode;
        }

        /// <summary>
        /// Populates the state to ErrorCodeManager mapping and specific instances of ErrorCodeMessage
        /// </summary>
        private void PopulateErrorCodes()
        {
            // W3svc states
            if (!errorCodes.ContainsKey(ErrorCodeConstants.W3SVC_RUNNING))
            {
                errorCodes.Add(ErrorCodeConstants.W3SVC_RUNNING, new ErrorCodeStatus(ErrorCodeConstants.W3SVC_RUNNING, string.Empty));
            }

            // Application pool states
            if (!errorCodes.ContainsKey(ErrorCodeConstants.APPPOOL_RUNNING))
            {
                errorCodes.Add(ErrorCodeConstants.APPPOOL_RUNNING, new ErrorCodeStatus(ErrorCodeConstants.APPPOOL_RUNNING, string.Empty));
            }

            // Site states
            if (!errorCodes.ContainsKey(ErrorCodeConstants.SITE_RUNNING))
            {
                errorCodes.Add(ErrorCodeConstants.SITE_RUNNING, new ErrorCodeStatus(ErrorCodeConstants.SITE_RUNNING, string.Empty));
            }

            // Worker Process
            if (!errorCodes.ContainsKey(ErrorCodeConstants.APPLICATION_RUNNING))
            {
                errorCodes.Add(ErrorCodeConstants.APPLICATION_RUNNING, new ErrorCodeStatus(ErrorCodeConstants.APPLICATION_RUNNING, string.Empty));
            }

            // Worker Process Idle
            if (!errorCodes.ContainsKey(ErrorCodeConstants.APPLICATION_IDLE))
            {
                errorCodes.Add(ErrorCodeConstants.APPLICATION_IDLE, new ErrorCodeStatus(ErrorCodeConstants.APPLICATION_IDLE, "Application Idle"));
            }

            // partial check - some service not running
            if (!errorCodes.ContainsKey(ErrorCodeConstants.W3SVC_STOPPED))
            {
                errorCodes.Add(ErrorCodeConstants.W3SVC_STOPPED, new ErrorCodeStatus(ErrorCodeConstants.W3SVC_STOPPED, "World Wide Web publishing service is stopped"));
            }

            if (!errorCodes.ContainsKey(ErrorCodeConstants.APPPOOL_STOPPED))
            {
                errorCodes.Add(ErrorCodeConstants.APPPOOL_STOPPED, new ErrorCodeStatus(ErrorCodeConstants.APPPOOL_STOPPED, "Application pool is stopped"));
            }

            if (!errorCodes.ContainsKey(ErrorCodeConstants.SITE_STOPPED))
            {
                errorCodes.Add(ErrorCodeConstants.SITE_STOPPED, new ErrorCodeStatus(ErrorCodeConstants.SITE_STOPPED, "Site is stopped"));
            }

            if (!errorCodes.ContainsKey(ErrorCodeConstants.APPLICATION_STOPPED))
            {
                errorCodes.Add(ErrorCodeConstants.APPLICATION_STOPPED, new ErrorCodeStatus(ErrorCodeConstants.APPLICATION_STOPPED, "Worker process not running"));
            }

            if (!errorCodes.ContainsKey(ErrorCodeConstants.UNKNOWN_ERROR_CODE))
            {
                errorCodes.Add(ErrorCodeConstants.UNKNOWN_ERROR_CODE, new ErrorCodeStatus(ErrorCodeConstants.UNKNOWN_ERROR_CODE, "Unknown error occured"));
            }

            if (!errorCodes.ContainsKey(ErrorCodeConstants.WAS_STOPPED))
            {
                errorCodes.Add(ErrorCodeConstants.WAS_STOPPED, new ErrorCodeStatus(ErrorCodeConstants.WAS_STOPPED, "Windows Process Activation service is stopped"));
            }          
        }
    }
}
