/*
 * Carries an error object and a status code, both set once by the constructor.
 */
namespace Storefront.Site.Core.ViewModels
{
    public class FallbackViewModel
    {
        public FallbackViewModel(object error, int statusCode)
        {
            Error = error;
            StatusCode = statusCode;
        }

        public int StatusCode { get; set; }
        public object Error { get; set; }
    }
}
