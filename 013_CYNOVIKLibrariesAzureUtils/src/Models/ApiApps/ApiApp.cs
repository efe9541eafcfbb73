/*
 * Plain data holders for one API app resource record, plus a wrapper whose value list collects
 * several of them.
 */
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Azure.Utils.Models.ApiApps
{
  public class ApiApp
  {
    public string id { set; get; }
    public string name { set; get; }
    public string type { set; get; }
    public string location { set; get; }
    public string hostId { set; get; }
    public string resourceName { set; get; }
  }

  class ApiApps
  {
    public List<ApiApp> value { set; get; }
  }
}
