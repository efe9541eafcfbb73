/*
 * Defines the enumerations used by the DataPower models for sort order, SNMP version, notification
 * type and severity, and object status class and config, admin and operational states. Order sits
 * in the Models namespace and the rest in Models.Data, so code that needs both takes two using
 * directives. Most members have explicit integers with gaps, so only the listed numbers have
 * names; casting any other integer gives an undefined value whose ToString is just its digits.
 * When one of these reaches a Dapper parameter, as DataPowerNotificationRule.Type does, the
 * integer is what gets sent, so renumbering a member changes stored-procedure input.
 */
using System.ComponentModel;

namespace CYNOVIK.MonitorAgent.DataPower.Models
{
    /// <summary>
    /// The values are implicit, so ASC is 0 and is what default(Order) yields.
    /// </summary>
    public enum Order
    {
        ASC,
        DESC
    }
}

namespace CYNOVIK.MonitorAgent.DataPower.Models.Data
{
    /// <summary>
    /// The values 0 to 3 are explicit, so V1 is the default, and V2U falls numerically between V2
    /// and V3.
    /// </summary>
    public enum DbSnmpVersion
    {
        V1 = 0,
        V2 = 1,
        V2U = 2,
        V3 = 3
    }


    /// <summary>
    /// No member has the value 0, 1 or 2, so default(DpNotificationType) and casts of those numbers
    /// give unnamed values. DataPowerNotificationRule holds this type as nullable, so an unset rule
    /// type is null rather than 0.
    /// </summary>
    public enum DpNotificationType
	{	
        /// <summary>
        /// all is an ordinary member with value 3: ParamtersCodeAndTime sends it like any other
        /// type, and nothing in the code here treats it as a wildcard.
        /// </summary>
        all = 3,
        aaa = 4,
        auth = 5,
        cli = 6,
        crypto = 7,
        file = 8,
        /// <summary>
        /// The names are lowercase with underscores, so Enum.Parse with its default case-sensitive
        /// matching needs exactly "file_capture" to find this member.
        /// </summary>
        file_capture = 9,
        http = 10,
        ldap = 11,
        mgmt = 12,
        mime = 13,
        monitor = 14,
        mq = 15,
        multistep = 16,
        network = 17,
        ssl = 18,
        schema = 19,
        smtp = 20,
        system = 21,
        tam = 22,
        user = 23,
        useragent = 24,
        xslcoproc = 25,
        xmlfilter = 26,
        xmlfirewall = 27,
        xslt = 28,
        xsltmsg = 29,
        xmlparse = 30,
        xslproxy = 31,
        xmlroute = 32,
        cert_monitor = 33,
        ocsp = 34,
        /// <summary>
        /// Numbering jumps from ocsp at 34 to 68, leaving 35 through 67 without names.
        /// </summary>
        ftp = 68,
        ws_proxy = 69,
        wsm_agent = 70,
        mpgw = 71,
        kerberos = 72,
        slm = 73,
        sql = 74,
        /// <summary>
        /// The value 75 is skipped between sql and network_file.
        /// </summary>
        network_file = 76,
        icap = 77,
        webapp_firewall = 78,
        http_convert = 79,
        tibco_ems = 80,
        xacml = 81,
        ltpa = 82,
        latency = 83,
        wasjms = 84,
        file_poller = 85,
        tfim = 86,
        uddisub = 87,
        wsrr = 88,
        rbm = 89,
        rpcsec_gss = 90,
        secure_conversation = 91,
        ims = 92,
        iscsi = 93,
        audit = 94,
        wtx = 95,
        zosnss = 96,
        llm = 97,
        ssh = 98,
        sftp = 99,
        b2bgw = 100,
        b2bp = 101,
        cms = 102,
        /// <summary>
        /// After cms at 102 the numbering resumes at 246, so 103 through 245 are unnamed.
        /// </summary>
        uddi = 246,
        wcc = 247,
        self_balancing = 248,
        sysplexdistributor = 249,
        quiesce = 250,
        fibre_channel = 251,
        cluster_service = 252,
        secure_cloud_connector = 253,
        ipmi = 254,
        memory_report = 255,
        waxhn = 256,
        wag = 257,
        ip_multicast = 258,
        peer_group = 259,
        web_token_service = 260,
        oauth = 261,
        xc10_grid = 262,
        /// <summary>
        /// The value 263 has no member, between xc10_grid and odr_connector_group.
        /// </summary>
        odr_connector_group = 264,
        odr = 265,
        odrlib = 266,
        gatewayscript = 267,
        gatewayscript_user = 268,
        extlatency = 269,
        cloud_gateway = 270,
        cloud_connector = 271,
        isamproxy = 272,
        wxs_grid = 273,
        sgclient = 274,
        apiconnect = 275,
        redis = 276,
        quota_enforcement = 277,
        networkhsm_luna = 278,
        dfdl = 279,
        xformng = 280,
        xquery = 281,
        /// <summary>
        /// The value 282 is skipped between xquery and parse.
        /// </summary>
        parse = 283,
        tenant = 284,
        /// <summary>
        /// 285 is the highest value. Enum.IsDefined returns false for any larger number, and this
        /// enum's numbers are unrelated to those of DpStatusObjectStatusClass, so the two should
        /// not be cast into each other.
        /// </summary>
        product_insights = 285
    }

    /// <summary>
    /// No member has the value 0, so a default severity is unnamed. The values rise from emerg at 1
    /// to debug at 8 in listed order: warn is 5, so a test such as value &lt;= warn keeps emerg,
    /// alert, critic, error and warn.
    /// </summary>
    public enum DpNotificationSeverity
    {
        emerg = 1,
        alert = 2,
        critic = 3,
        error = 4,
        warn = 5,
        notice = 6,
        info = 7,
        debug = 8
    }

    /// <summary>
    /// None is 0 and the other values count up implicitly, so a non-nullable field left unset reads
    /// as None. The rule holds this type as nullable, so null and None stay distinct there.
    /// </summary>
    public enum DpObjectStatusConfigState
    {
        None,
        Invalid,
        Saved,
        New,
        Modified,
        Deleted,
        External
    }

    /// <summary>
    /// The values are implicit: None is 0, Enabled 1 and Disabled 2.
    /// </summary>
    public enum DpStatusObjectStatusAdminState
    {
        None,
        Enabled,
        Disabled
    }

    /// <summary>
    /// ConfigBase is 0 and the default. Only some members carry a DescriptionAttribute with display
    /// text, so code that reads it needs a fallback, such as the member name, for the rest.
    /// </summary>
    public enum DpStatusObjectStatusClass
    {
        ConfigBase = 0,
        DNSNameService = 1,
        EthernetInterface = 2,
        CRLFetch = 3,
        /// <summary>
        /// The display text lives in the attribute, apart from the member name, so renaming the
        /// member leaves "HTTP Service" unchanged, and editing the text leaves the name unchanged.
        /// </summary>
        [Description("HTTP Service")]
        HTTPService = 4,
        Statistics = 5,
        TraceTarget = 6,
        NTPService = 7,
        Throttler = 8,
        StylePolicy = 9,
        HTTPUserAgent = 10,
        /// <summary>
        /// The value 11 has no member, so numbering goes straight from HTTPUserAgent at 10 to 12.
        /// </summary>
        TCPProxyService = 12,
        URLMap = 13,
        URLRefreshPolicy = 14,
        User = 15,
        NetworkSettings = 16,
        XMLManager = 17,
        MQQM = 18,
        XSLProxyService = 19,
        MQGW = 20,
        SSLProxyService = 21,
        [Description("Processing Rule")]
        StylePolicyRule = 22,
        /// <summary>
        /// Here the displayed text does not match the member name, so searching by the shown
        /// wording will not find ErrorReportSettings.
        /// </summary>
        [Description("Failure Notification")]
        ErrorReportSettings = 23,
        IPInterface = 25,
        [Description("Matching Rule")]
        Matching = 26,
        [Description("System Settings")]
        SystemSettings = 27,
        [Description("SNMP Settings")]
        SNMPSettings = 28,
        [Description("RADIUS Settings")]
        RADIUSSettings = 29,
        [Description("User group")]
        UserGroup = 30,
        ShellAlias = 31,
        [Description("XSL Coprocessor Service")]
        XSLCoprocService = 32,
        TelnetService = 33,
        CryptoSSKey = 34,
        MessageMonitor = 35,
        URLRewritePolicy = 36,
        [Description("SSL Proxy Profile")]
        SSLProxyProfile = 37,
        HTTPProxyService = 38,
        Service = 39,
        CryptoFWCred = 41,
        XMLFirewallService = 42,
        [Description("Crypto Key")]
        CryptoKey = 43,
        [Description("Crypto Certificate")]
        CryptoCertificate = 44,
        [Description("Crypto Identification Credential")]
        CryptoIdentCred = 45,
        [Description("Crypto Validation Credential")]
        CryptoValCred = 46,
        [Description("Crypto Profile")]
        CryptoProfile = 47,
        [Description("Log Target")]
        LogTarget = 48,
        [Description("SSH Service")]
        SSHService = 49,
        [Description("Crypto")]
        Crypto = 50,
        /// <summary>
        /// As with ErrorReportSettings, the displayed text differs from the member name.
        /// </summary>
        [Description("Web Management Service")]
        WebGUI = 51,
        Eventlog = 52,
        [Description("Access Control")]
        AccessControl = 53,
        MessageFlowControl = 54,
        MQConfiguration = 55,
        DeviceSettings = 56,
        DeviceManagementService = 57,
        NetworkConfiguration = 58,
        [Description("Log Category")]
        LogLabel = 59,
        MgmtInterface = 60,
        MessageMatching = 61,
        MessageType = 62,
        CountMonitor = 63,
        DurationMonitor = 64,
        FilterAction = 65,
        HTTPInputConversionMap = 66,
        [Description("Compile Options Policy")]
        CompileOptionsPolicy = 68,
        XPathRoutingMap = 69,
        SchemaExceptionMap = 70,
        /// <summary>
        /// Reserved71 gives the number 71 a name, so a cast from 71 is defined; like Reserved117 it
        /// has no Description.
        /// </summary>
        Reserved71 = 71,
        DocumentCryptoMap = 72,
        TAM = 73,
        Domain = 74,
        [Description("Time Settings")]
        TimeSettings = 75,
        DynamicXMLContentMap = 77,
        DynamicStylesheet = 78,
        DynamicSchema = 79,
        [Description("Access Control List")]
        AccessControlList = 80,
        ImportPackage = 81,
        MQhost = 82,
        MQproxy = 83,
        LoadBalancerGroup = 84,
        [Description("RBM Settings")]
        RBMSettings = 85,
        IncludeConfig = 86,
        [Description("Crypto Certificate Monitor")]
        CertMonitor = 87,
        [Description("Host Alias")]
        HostAlias = 88,
        [Description("AAA policies")]
        AAAPolicy = 91,
        [Description("Processing Action")]
        StylePolicyAction = 92,
        CryptoKerberosKDC = 93,
        WebServiceMonitor = 94,
        WSGateway = 95,
        StylePolicyRuleBase = 96,
        WSStylePolicyRule = 97,
        [Description("WS-Proxy Processing Policy")]
        WSStylePolicy = 98,
        [Description("Web Services Management Agent")]
        WebServicesAgent = 99,
        GatewayBase = 100,
        MultiProtocolGateway = 101,
        SourceProtocolHandler = 102,
        [Description("HTTP Handler")]
        HTTPSourceProtocolHandler = 103,
        HTTPSSourceProtocolHandler = 104,
        MQSourceProtocolHandler = 105,
        XTCProtocolHandler = 106,
        CryptoKerberosKeytab = 109,
        StatelessTCPSourceProtocolHandler = 110,
        SLMCredClass = 111,
        SLMRsrcClass = 112,
        SLMSchedule = 113,
        [Description("SLM Action")]
        SLMAction = 114,
        SLMPolicy = 115,
        PeerGroup = 116,
        /// <summary>
        /// Reserved117 gives 117 a name in the same way, between PeerGroup and TFIMEndpoint.
        /// </summary>
        Reserved117 = 117,
        TFIMEndpoint = 118,
        [Description("XML File Capture")]
        Xmltrace = 120,
        [Description("NFS Client Settings")]
        NFSClientSettings = 121,
        WSEndpointRewritePolicy = 122,
        SQLDataSource = 124,
        [Description("NFS Static Mounts")]
        NFSStaticMount = 125,
        [Description("NFS Dynamic Mounts")]
        NFSDynamicMounts = 126,
        WebAppErrorHandlingPolicy = 127,
        SimpleCountMonitor = 128,
        NameValueProfile = 129,
        WebAppResponse = 130,
        WebAppRequest = 131,
        WebAppFW = 132,
        AppSecurityPolicy = 133,
        UDDIRegistry = 134,
        WebAppSessionPolicy = 135,
        JMSServer = 136,
        TibcoEMSServer = 137,
        TibcoEMSSourceProtocolHandler = 138,
        XACMLPDP = 139,
        JMSSourceProtocolHandler = 140,
        WebSphereJMSServer = 141,
        WebSphereJMSSourceProtocolHandler = 142,
        [Description("Processing Metadata")]
        ProcessingMetadata = 143,
        MTOMPolicy = 144,
        FTPServerSourceProtocolHandler = 145,
        FilePollerSourceProtocolHandler = 146,
        NFSFilePollerSourceProtocolHandler = 147,
        FTPFilePollerSourceProtocolHandler = 148,
        FTPQuoteCommands = 149,
        MQQMBase = 150,
        MQQMGroup = 151,
        WSRRServer = 152,
        WSRRSubscription = 153,
        WebServiceSubscription = 154,
        UDDISubscription = 155,
        VLANInterface = 156,
        ConformancePolicy = 157,
        SOAPHeaderDisposition = 158,
        PolicyAttachments = 159,
        PolicyParameters = 160,
        IMSConnect = 161,
        IMSConnectSourceProtocolHandler = 162,
        LDAPSearchParameters = 163,
        ConfigDeploymentPolicy = 164,
        CompactFlash = 165,
        /// <summary>
        /// The display text "RAID Array" differs from the member name RaidVolume.
        /// </summary>
        [Description("RAID Array")]
        RaidVolume = 166,
        IScsiInitiatorConfig = 167,
        LLMSourceProtocolHandler = 168,
        TRVSourceProtocolHandler = 169,
        IScsiHBAConfig = 170,
        IScsiTargetConfig = 171,
        IScsiVolumeConfig = 172,
        IScsiChapConfig = 173,
        ZosNSSClient = 174,
        SSHServerSourceProtocolHandler = 175,
        FTPDemonSourceProtocolHandler = 176,
        AS3SourceProtocolHandler = 177,
        AS2SourceProtocolHandler = 178,
        [Description("B2B XPath Routing Policy")]
        B2BXPathRoutingPolicy = 179,
        LLMInstance = 180,
        LLMMulticastReceive = 181,
        LLMMulticastTransmit = 182,
        LLMUnicast = 183,
        LLMMulticastTierGroup = 184,
        LLMRoute = 186,
        LLMPolicy = 187,
        FibreChannelHBA = 188,
        FibreChannelTarget = 189,
        FibreChannelVolume = 190,
        [Description("Web B2B Viewer Management Service")]
        WebB2BViewer = 192,
        [Description("B2B Persistence")]
        B2BPersistence = 193,
        [Description("B2B Partner Profile Group")]
        B2BProfileGroup = 194,
        [Description("B2B Gateway")]
        B2BGateway = 195,
        [Description("B2B Partner Profile")]
        B2BProfile = 196,
        WCCService = 197,
        FormsLoginPolicy = 198,
        TRVPolicy = 199,
        TRVRoute = 200,
        TRVTransport = 201,
        LLMPolicyBase = 202,
        LLMRouteBase = 203,
        POPPollerSourceProtocolHandlerBase = 204,
        AS1PollerSourceProtocolHandler = 205,
        POPPollerSourceProtocolHandler = 206,
        [Description("SMTP Server Connection")]
        SMTPServerConnection = 207,
        XM70Persistence = 208,
        WSRRSavedSearchSubscription = 209,
        EBMS2SourceProtocolHandler = 210,
        SAMLAttributes = 211,
        [Description("SSH Client Profile")]
        SSHClientProfile = 212,
        SFTPFilePollerSourceProtocolHandler = 213,
        ZHybridTargetControlService = 214,
        MultipathService = 215,
        ClusterService = 216,
        SecureCloudConnector = 217,
        IPMILanChannel = 218,
        IPMIUser = 219,
        [Description("B2B CPA Collaboration")]
        B2BCPACollaboration = 220,
        MQFTESourceProtocolHandler = 221,
        [Description("B2B CPA")]
        B2BCPA = 222,
        [Description("B2B CPA Sender Setting")]
        B2BCPASenderSetting = 223,
        [Description("B2B CPA Receiver Setting")]
        B2BCPAReceiverSetting = 224,
        OAuthSupportedClient = 225,
        OAuthSupportedClientGroup = 226,
        SSLSNIServerProfile = 227,
        /// <summary>
        /// XC10Grid jumps to 235, leaving 228 through 234 unnamed after SSLSNIServerProfile.
        /// </summary>
        XC10Grid = 235,
        /// <summary>
        /// The values 236 through 245 have no member before RuntimeSettings.
        /// </summary>
        RuntimeSettings = 246,
        SQLRuntimeSettings = 247,
        WebApplicationGateway = 248,
        [Description("Interoperability Test Service")]
        InteropService = 249,
        ODRConnectorGroup = 250,
        [Description("On Demand Router")]
        ODR = 251,
        [Description("IBM License Metric Tool Agent")]
        ILMTAgent = 252,
        SSLClientProfile = 253,
        SSLServerProfile = 254,
        SSLSNIMapping = 256,
        WebTokenService = 266,
        MessageContentFilters = 267,
        MCFBase = 268,
        MCFHttpHeader = 269,
        MCFXPath = 270,
        MCFHttpURL = 271,
        MCFHttpMethod = 272,
        IMSCalloutSourceProtocolHandler = 273,
        Pattern = 274,
        MCFCustomRule = 275,
        AS2ProxySourceProtocolHandler = 277,
        Luna = 278,
        LunaPartition = 279,
        /// <summary>
        /// After LunaPartition at 279, numbering resumes at 300, so 280 through 299 are unnamed.
        /// </summary>
        WAXHNProxy = 300,
        HNApplication = 301,
        CloudGatewayService = 302,
        CloudConnectorService = 303,
        JSONSettings = 308,
        IPMulticast = 309,
        DeploymentPolicyParametersBinding = 310,
        LDAPConnectionPool = 311,
        MPGWErrorHandlingPolicy = 312,
        MPGWErrorAction = 313,
        Language = 314,
        [Description("Domain Availability")]
        DomainAvailability = 315,
        GeneratedPolicy = 316,
        PasswordMap = 320,
        AAAJWTValidator = 321,
        AAAJWTGenerator = 322,
        LinkAggregation = 333,
        CookieAttributePolicy = 334,
        ISAMReverseProxy = 335,
        ISAMReverseProxyJunction = 336,
        ISAMRuntime = 337,
        PasswordAlias = 338,
        [Description("Audit Log")]
        AuditLog = 340,
        JWERecipient = 345,
        JOSESignatureIdentifier = 346,
        JWSSignature = 347,
        JWEHeader = 348,
        JOSERecipientIdentifier = 349,
        SecureGatewayClient = 350,
        CacheGrid = 351,
        WXSGrid = 352,
        [Description("Domain Settings")]
        DomainSettings = 353,
        MQAUI = 354,
        [Description("GatewayScript Settings")]
        GWScriptSettings = 358,
        /// <summary>
        /// The values 359 through 399 have no member before RestMgmtInterface.
        /// </summary>
        [Description("REST Management Interface")]
        RestMgmtInterface = 400,
        [Description("Backup Mode")]
        SecureBackupMode = 402,
        [Description("API Connect Gateway Service")]
        APIConnectGatewayService = 403,
        [Description("Standalone Standby Control Interface")]
        StandaloneStandbyControlInterface = 450,
        [Description("Standalone Standby Control")]
        StandaloneStandbyControl = 451,
        Tenant = 452,
        SocialLoginPolicy = 455,
        EBMS3SourceProtocolHandler = 456,
        DFDLSettings = 460,
        ParseSettings = 461,
        [Description("Quota Enforcement Server")]
        QuotaEnforcementServer = 504,
        [Description("SSH Server Profile")]
        SSHServerProfile = 505,
        [Description("SSH Domain Client Profile")]
        SSHDomainClientProfile = 510,
        /// <summary>
        /// At 850 this is the largest value; everything from 511 to 849 is unnamed.
        /// </summary>
        ProductInsights = 850
    }

    /// <summary>
    /// None is 0, Up 1 and Down 2. In the rule this type is nullable, so null means unset, not
    /// None.
    /// </summary>
    public enum DpStatusObjectStatusOpState
    {
        None,
        Up,
        Down
    }
}
