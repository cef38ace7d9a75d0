/*
 * Selects, once per process, which set of web endpoint strings the plug-in uses. During static
 * initialization APIInfo reads the PSEUDORANDOM_API environment variable and copies each URL field
 * from either APIInfoProd or APIInfoLocal, so code that reads APIInfo gets whichever set was
 * chosen. APIInfoLocal, APIInfoDev and APIInfoProd each hold the same nine field names, pointed at
 * different hosts. Templates containing {0} expect the caller to format in a single value.
 */
namespace PseudorandomForRhino
{
    public static class APIInfo
    {
        /// <summary>
        /// Host names kept alongside the endpoint tables; the list includes the production and dev
        /// hosts used below but not localhost. Readonly fixes only the array reference, so the
        /// elements themselves can still be reassigned.
        /// </summary>
        public static readonly string[] TrustedHosts = new string[] { "render.sample-service.example", "dev.render.sample-service.example", "sample-service.example", "alpha-preview.example" };

        /// <summary>
        /// True unless the variable equals exactly "local", compared ordinally and
        /// case-sensitively. An unset variable yields null, which is not equal to "local", so
        /// production is the default. The value is read once, when APIInfo is first used, so
        /// changing the variable later has no effect in that process.
        /// </summary>
        public static bool isProd = System.Environment.GetEnvironmentVariable("PSEUDORANDOM_API") != "local";
        /// <summary>
        /// Static initializers run in declaration order, so isProd must stay above these fields. If
        /// it were moved below them, each field would read the default false and pick the local
        /// URLs. Every field here follows the same pattern, so a new endpoint needs a matching
        /// field in both APIInfoProd and APIInfoLocal.
        /// </summary>
        public static string predictionJobInitUrl = isProd ? APIInfoProd.predictionJobInitUrl : APIInfoLocal.predictionJobInitUrl;
        public static string predictionJobFetchUrl = isProd ? APIInfoProd.predictionJobFetchUrl : APIInfoLocal.predictionJobFetchUrl;
        public static string renderFetchUrl = isProd ? APIInfoProd.renderFetchUrl : APIInfoLocal.renderFetchUrl;
        public static string dateLatestSucceededSemanticJobUrl = isProd ? APIInfoProd.dateLatestSucceededSemanticJobUrl : APIInfoLocal.dateLatestSucceededSemanticJobUrl;
        public static string renderSessionInitUrl = isProd ? APIInfoProd.renderSessionInitUrl : APIInfoLocal.renderSessionInitUrl;
        public static string renderSessionUrl = isProd ? APIInfoProd.renderSessionUrl : APIInfoLocal.renderSessionUrl;
        public static string tokenCreationRedirectUrl = isProd ? APIInfoProd.tokenCreationRedirectUrl : APIInfoLocal.tokenCreationRedirectUrl;
        public static string tokenVerificationUrl = isProd ? APIInfoProd.tokenVerificationUrl : APIInfoLocal.tokenVerificationUrl;
        public static string defaultRenderSettingsUrl = isProd ? APIInfoProd.defaultRenderSettingsUrl : APIInfoLocal.defaultRenderSettingsUrl;
    }

    /// <summary>
    /// Endpoints for a service on the local machine, selected only when PSEUDORANDOM_API is exactly
    /// "local".
    /// </summary>
    public static class APIInfoLocal
    {
        public static string predictionJobInitUrl = "http://localhost:3000/api/predictionJob/initialize";
        /// <summary>
        /// {0} is a composite-format placeholder that the caller must fill, for example with
        /// string.Format, before the URL is used.
        /// </summary>
        public static string predictionJobFetchUrl = "http://localhost:3000/api/predictionJob/{0}";
        public static string renderFetchUrl = "http://localhost:3000/api/render/byJob/{0}";
        public static string dateLatestSucceededSemanticJobUrl = "http://localhost:3000/api/predictionJob/latestSucceededDate/semantic";
        public static string renderSessionInitUrl = "http://localhost:3000/api/renderSession/initialize";
        public static string renderSessionUrl = "http://localhost:3000/lightbox/{0}";
        public static string tokenCreationRedirectUrl = "http://localhost:3000/token/create";
        public static string tokenVerificationUrl = "http://localhost:3000/api/token/verify";
        public static string defaultRenderSettingsUrl = "http://localhost:3000/api/ping/defaultRenderSettings";
    }

    /// <summary>
    /// Same field set as the other two tables, pointed at the dev host.
    /// </summary>
    public static class APIInfoDev
    {
        public static string predictionJobInitUrl = "https://dev.render.sample-service.example/api/predictionJob/initialize";
        public static string predictionJobFetchUrl = "https://dev.render.sample-service.example/api/predictionJob/{0}";
        public static string renderFetchUrl = "https://dev.render.sample-service.example/api/render/byJob/{0}";
        public static string dateLatestSucceededSemanticJobUrl = "https://dev.render.sample-service.example/api/predictionJob/latestSucceededDate/semantic";
        public static string renderSessionInitUrl = "https://dev.render.sample-service.example/api/renderSession/initialize";
        public static string renderSessionUrl = "https://dev.render.sample-service.example/lightbox/{0}";
        public static string tokenCreationRedirectUrl = "https://dev.render.sample-service.example/token/create";
        public static string tokenVerificationUrl = "https://dev.render.sample-service.example/api/token/verify";
        public static string defaultRenderSettingsUrl = "https://dev.render.sample-service.example/api/ping/defaultRenderSettings";
    }

    /// <summary>
    /// Default table, used whenever PSEUDORANDOM_API is anything other than "local", including when
    /// it is unset.
    /// </summary>
    public static class APIInfoProd
    {
        public static string predictionJobInitUrl = "https://render.sample-service.example/api/predictionJob/initialize";
        public static string predictionJobFetchUrl = "https://render.sample-service.example/api/predictionJob/{0}";
        public static string renderFetchUrl = "https://render.sample-service.example/api/render/byJob/{0}";
        public static string dateLatestSucceededSemanticJobUrl = "https://render.sample-service.example/api/predictionJob/latestSucceededDate/semantic";
        public static string renderSessionInitUrl = "https://render.sample-service.example/api/renderSession/initialize";
        public static string renderSessionUrl = "https://render.sample-service.example/lightbox/{0}";
        public static string tokenCreationRedirectUrl = "https://render.sample-service.example/token/create";
        public static string tokenVerificationUrl = "https://render.sample-service.example/api/token/verify";
        public static string defaultRenderSettingsUrl = "https://render.sample-service.example/api/ping/defaultRenderSettings";
    }
}
