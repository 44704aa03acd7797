/*
 * Exposes endpoints under api/values: both GET actions return fixed strings, while POST, PUT and
 * DELETE accept input and return nothing.
 */
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace SPA_API.Controllers
{
    /// <summary>
    /// [controller] resolves to the class name without "Controller", giving the api/values route.
    /// </summary>
    [Route("api/[controller]")]
    public class ValuesController : Controller
    {
        // GET api/values
        [HttpGet]
        public IEnumerable<string> Get()
        {
            return new string[] { "value1", "value2" };
        }

        // GET api/values/5
        [HttpGet("{id}")]
        public string Get(int id)
        {
            // The id is ignored, so every id yields "value".
            return "value";
        }

        // POST api/values
        [HttpPost]
        public void Post([FromBody]string value)
        {
        }

        // PUT api/values/5
        [HttpPut("{id}")]
        public void Put(int id, [FromBody]string value)
        {
        }

        // DELETE api/values/5
        [HttpDelete("{id}")]
        public void Delete(int id)
        {
        }
    }
}
