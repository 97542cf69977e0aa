/*
 * Declares an empty Web API controller class with no actions.
 */
using System.Web.Http;

namespace UAWebArchivService.Controller
{
    public class AppInstance : ApiController
    {
    }
}
