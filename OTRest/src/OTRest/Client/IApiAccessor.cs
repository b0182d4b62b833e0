/*
 * Common members of API clients: configuration, base path, exception factory.
 */
namespace OTRest.Client
{
    public interface IApiAccessor
    {
        Configuration Configuration { get; set; }
        string GetBasePath();
        ExceptionFactory ExceptionFactory { get; set; }
    }
}
