/*
 * Serves country lists for a language, either all countries or those tied to an instructor, by
 * passing query values straight to ICountries.
 */
using System.Web.Http;
using KravMagaMobile.BLL.Services.interfaces;

namespace KravMagaMobile.Controllers
{
    [System.Web.Http.RoutePrefix("api/countries")]
    public class CountriesController : ApiController
    {
        private readonly ICountries countries;

        public CountriesController(ICountries countries)
        {
            this.countries = countries;
        }

        [HttpGet]
        public IHttpActionResult GetCountries(int lang)

        {
            return Ok(countries.GetCountries(lang));
        }

        [HttpGet]
        [Route("~/api/instructors/countries")]
        public IHttpActionResult GetCountriesByInstructor(int userId, int lang)

        {
            return Ok(countries.GetCountriesByInstructor(userId, lang));
        }
    }
}
