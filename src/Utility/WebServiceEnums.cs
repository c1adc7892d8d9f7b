namespace Torritix.SupportAssist.Client.WebServiceLayer.Utility
{
    /// <summary>
    /// Names of the arguments added to every request
    /// </summary>
    public enum BaseRequestArgs
    {
        args,
        sessionId,
        BrowserName
    }

    /// <summary>
    /// Codes returned to the caller in the web service response
    /// </summary>
    public enum EResponseCode
    {
        MRF,
        DIAGCANC,
        INSTPROG,
        DIAGPROG,
        SIGEXPD,
        SIGINVD,
        NOTSUPPTD,
        INVLDHNDL,
        INVLDCERT,
        NOMETHODNAME,
        LOOPBKFAIL,
        NOREFFERER,
        INVLDREQ,
        UNHNDEX,
        NOSESSIONID,
        APIERROR,
        REQUESTERROR,
        NONE
    }

    /// <summary>
    /// Kind of the web service response
    /// </summary>
    public enum EResponseType
    {
        ConnectionRejected,
        MethodNotSupported,
        GeneralException,
        None
    }
}
