/*
 * Holds a built-in XSLT 1.0 stylesheet that turns an AlarmObject XML document into an HTML e-mail
 * body. The stylesheet is stored as a string in a LightStylesheet record, together with a name and
 * a description. Callers read that record from a static field and run the XSLT themselves. The
 * template writes a headline, then one section per monitor view: a summary, a table of changed
 * resources colored by status, and any linked integrations with their custom fields. It ends with
 * a footer giving the send time, the environment, the version and the customer.
 */
namespace CYNOVIK.Plugin.Alarm.Email.Helpers
{
    using CYNOVIK.Libraries.Plugins.Core.AlarmPlugin.Models;

    /// <summary>
    /// Carries no methods or instance state. Its only member is one public static field that is not
    /// readonly, so assigning a new LightStylesheet replaces it for every reader in the process.
    /// The embedded msxsl:script block needs an XSLT processor that allows script, such as the .NET
    /// XslCompiledTransform with scripting enabled.
    /// </summary>
    public static class StylesheetHelper
    {
        /// <summary>
        /// Monitor views and resource rows are sorted descending on StatusCode/StatusCode. xsl:sort
        /// compares text by default, which gives the same order as numbers for the single-digit
        /// codes 0 to 4. Each row cell takes its color from the status: codes 4, 3, 2 and 1 have
        /// their own colors, and anything else falls back to blue. Odd and even positions get
        /// alternating shades; for example, status 2 at position 3 is odd and gets #ff1325.
        /// WebClientUrl is joined directly to each path, so it needs a trailing slash. The footer
        /// keeps the first 19 characters of Created and changes 'T' to a space, so
        /// yyyy-MM-ddTHH:mm:ss.fff becomes yyyy-MM-dd HH:mm:ss.
        /// </summary>
        public static LightStylesheet defaultStylesheet = new LightStylesheet()
        {
            Name = "Email Alarm Plugin",
            Description = "Default stylesheet for Email Alarm Plugin",
            XSLT = @"<?xml version=""1.0"" encoding=""utf-8""?>
<xsl:stylesheet version=""1.0"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform""
    xmlns:msxsl=""urn:schemas-microsoft-com:xslt"" exclude-result-prefixes=""msxsl""
                 xmlns:cs=""urn:cs""
>
  <xsl:output omit-xml-declaration=""yes"" method=""html"" version=""1.0"" indent=""yes"" encoding=""utf-8"" />

  <msxsl:script language=""C#"" implements-prefix=""cs"">
    <![CDATA[
      public string datenow(string datetime)
     {
        return(Convert.ToDateTime(datetime).ToString(""yyyy'-'MM'-'dd' 'HH':'mm':'ss""));
     }
     ]]>
  </msxsl:script>

  <xsl:template match=""AlarmObject"">
    <xsl:text disable-output-escaping=""yes"">&lt;!DOCTYPE html&gt;</xsl:text>
    <html style=""font-family:Arial,sans-serif;"">
      <head>
        <style type=""text/css"">
          table.summary th, table.summary td, table.listOfResources th, table.listOfResources td {
          padding:0.5em;
          }
          table.integrations th, table.integration th {
          padding:0.5em;
          }
          table.integrations td, table.integration td {
          padding:0.62em;
          }
        </style>
      </head>
      <body style=""font-family:Arial,sans-serif;font-size:1.0em;"">
        <p>
          <xsl:choose>
            <xsl:when test=""MonitorViews/MonitorView/StatusCode/StatusCode[.>0]"">
              One or more resources are not in the expected state and may require your attention.
            </xsl:when>
            <xsl:otherwise>
              All resources are in the expected state.
            </xsl:otherwise>
          </xsl:choose>
        </p>
        <xsl:for-each select=""MonitorViews/MonitorView"">
          <xsl:sort order=""descending"" select=""StatusCode/StatusCode""/>
          <h3>
            Monitor View [<xsl:value-of select=""position()"" />/<xsl:value-of select=""count(//MonitorViews/MonitorView)""/>] -
            <a target=""_blank"" style=""color: #0082ca;"">
              <xsl:attribute name=""href"">
                <xsl:value-of select=""//WebClientUrl"" />Monitor/MonitorView/<xsl:value-of select=""MonitorViewId""/>
              </xsl:attribute>
              <xsl:value-of select=""Name"" />
            </a>
          </h3>
          <h4>Information</h4>
          <table class=""summary"" style=""border-collapse:collapse;border-spacing:0;width:100%;border-style:solid;border-width:1px;border-color:#ccc;"">
            <colgroup>
              <col style=""width: 30%;"" />
              <col style=""width: 70%;"" />
            </colgroup>
            <tbody>
              <tr>
                <td style=""font-family:Arial,sans-serif;width: 30%; font-weight: bold; background-color: #fafafa;"">Status</td>
                <td style=""font-family:Arial,sans-serif;width: 70%; background-color: #fafafa;"">
                  <xsl:value-of select=""StatusCode/Name""/>
                </td>
              </tr>
              <tr>
                <td style=""font-family:Arial,sans-serif;width: 30%; font-weight: bold; background-color: #eaeaea;"">Description</td>
                <td style=""font-family:Arial,sans-serif;width: 70%; background-color: #eaeaea;"">
                  <xsl:value-of select=""Description""/>
                </td>
              </tr>
              <tr>
                <td style=""font-family:Arial,sans-serif;width: 30%; font-weight: bold; background-color: #fafafa;"">Web Site</td>
                <td style=""font-family:Arial,sans-serif;width: 70%; background-color: #fafafa;"">
                  <a target=""_blank"" style=""color: #0082ca;"">
                    <xsl:attribute name=""href"">
                      <xsl:value-of select=""WebSite""/>
                    </xsl:attribute>
                    <xsl:value-of select=""WebSite""/>
                  </a>
                </td>
              </tr>
              <tr>
                <td style=""font-family:Arial,sans-serif;width: 30%; font-weight: bold; background-color: #eaeaea;"">Number of resources changed</td>
                <td style=""font-family:Arial,sans-serif;width: 70%; background-color: #eaeaea;"">
                  <xsl:value-of select=""count(ChangedResources/Resource)""/>
                </td>
              </tr>
              <tr>
                <td style=""font-family:Arial,sans-serif;width: 30%; font-weight: bold; background-color: #fafafa;"">Number of resources being monitored</td>
                <td style=""font-family:Arial,sans-serif;width: 70%; background-color: #fafafa;"">
                  <xsl:value-of select=""NumberOfMonitoredResources""/>
                </td>
              </tr>
            </tbody>
          </table>
          <br />
          <h4>Resource(s) with changed status</h4>
          <table class=""listOfResources"" style=""border-collapse:collapse;border-spacing:0;width:100%;border-style:solid;border-width:1px;border-color:#ccc;"">
            <colgroup>
              <col style=""width:33%;"" />
              <col style=""width:15%;"" />
              <col style=""width:15%;"" />
              <col style=""width:15%;"" />
              <col style=""width:15%;"" />
              <col style=""width:8%;"" />
            </colgroup>
            <thead>
              <tr>
                <th style=""text-align:left; width:33%; font-weight: bold;font-family:Arial,sans-serif;font-size:1.0em;padding:0.62em 0.31em;overflow:hidden;background:#eaeaea;color:#000;"">Name</th>
                <th style=""text-align:left; width:15%; font-weight: bold;font-family:Arial,sans-serif;font-size:1.0em;padding:0.62em 0.31em;overflow:hidden;background:#eaeaea;color:#000;"">Source</th>
                <th style=""text-align:left; width:15%; font-weight: bold;font-family:Arial,sans-serif;font-size:1.0em;padding:0.62em 0.31em;overflow:hidden;background:#eaeaea;color:#000;"">Application</th>
                <th style=""text-align:left; width:15%; font-weight: bold;font-family:Arial,sans-serif;font-size:1.0em;padding:0.62em 0.31em;overflow:hidden;background:#eaeaea;color:#000;"">Category</th>
                <th style=""text-align:left; width:15%; font-weight: bold;font-family:Arial,sans-serif;font-size:1.0em;padding:0.62em 0.31em;overflow:hidden;background:#eaeaea;color:#000;"">LogText</th>
                <th style=""text-align:left; width:8%; font-weight: bold;font-family:Arial,sans-serif;font-size:1.0em;padding:0.62em 0.31em;overflow:hidden;background:#eaeaea;color:#000;"">Status</th>
              </tr>
            </thead>
            <tbody>
              <xsl:for-each select=""ChangedResources/Resource"">
                <xsl:sort order=""descending"" select=""StatusCode/StatusCode""/>
                <tr>
                  <td>
                    <xsl:attribute name=""style"">
                      <xsl:choose>
                        <xsl:when test=""StatusCode/StatusCode = 4 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#2c2c2c; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 4"">
                          font-family:Arial,sans-serif; background:#464646; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 3 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#b3b3b3;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 3"">
                          font-family:Arial,sans-serif; background:#cccccc;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 2 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#ff1325; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 2"">
                          font-family:Arial,sans-serif; background:#ff3f2c; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 1 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#fd0;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 1"">
                          font-family:Arial,sans-serif; background:#e6a100;
                        </xsl:when>
                        <xsl:when test=""(position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#0082ca; color: #fff;
                        </xsl:when>
                        <xsl:otherwise>
                          font-family:Arial,sans-serif; background:#008fb1; color: #fff;
                        </xsl:otherwise>
                      </xsl:choose>
                    </xsl:attribute>

                    <xsl:choose>
                      <xsl:when test=""WebSite != ''"">
                        <a>
                          <!--  style attribute -->
                          <xsl:attribute name=""style"">
                            <xsl:choose>
                              <xsl:when test=""StatusCode/StatusCode >= 2"">
                                color: #fff;
                              </xsl:when>
                              <xsl:when test=""StatusCode/StatusCode = 1"">
                                color: #000;
                              </xsl:when>
                              <xsl:otherwise>
                                color: #fff;
                              </xsl:otherwise>
                            </xsl:choose>
                          </xsl:attribute>
                          <!-- href attribute -->
                          <xsl:attribute name=""href"">
                            <xsl:value-of select=""WebSite"" />
                          </xsl:attribute>
                          <!-- Inner html value -->
                          <xsl:value-of select=""Name""/>
                        </a>
                      </xsl:when>
                      <xsl:otherwise>
                        <span>
                          <xsl:value-of select=""Name""/>
                        </span>
                      </xsl:otherwise>
                    </xsl:choose>
                    <br />
                    <p style=""margin: 0; padding: 0; font-size: 0.8em;"">
                      <xsl:value-of select=""Description"" />
                    </p>
                  </td>
                  <td>
                    <xsl:attribute name=""style"">
                      <xsl:choose>
                        <xsl:when test=""StatusCode/StatusCode = 4 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#2c2c2c; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 4"">
                          font-family:Arial,sans-serif; background:#464646; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 3 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#b3b3b3;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 3"">
                          font-family:Arial,sans-serif; background:#cccccc;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 2 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#ff1325; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 2"">
                          font-family:Arial,sans-serif; background:#ff3f2c; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 1 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#fd0;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 1"">
                          font-family:Arial,sans-serif; background:#e6a100;
                        </xsl:when>
                        <xsl:when test=""(position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#0082ca; color: #fff;
                        </xsl:when>
                        <xsl:otherwise>
                          font-family:Arial,sans-serif; background:#008fb1; color: #fff;
                        </xsl:otherwise>
                      </xsl:choose>
                    </xsl:attribute>
                    <xsl:choose>
                      <xsl:when test=""Source/WebSite != ''"">
                        <a>
                          <xsl:attribute name=""style"">
                            <xsl:choose>
                              <xsl:when test=""StatusCode/StatusCode >= 2"">
                                color: #fff;
                              </xsl:when>
                              <xsl:when test=""StatusCode/StatusCode = 1"">
                                color: #000;
                              </xsl:when>
                              <xsl:otherwise>
                                color: #fff;
                              </xsl:otherwise>
                            </xsl:choose>
                          </xsl:attribute>
                          <xsl:attribute name=""href"">
                            <xsl:value-of select=""Source/WebSite"" />
                          </xsl:attribute>
                          <xsl:value-of select=""Source/Name""/>
                        </a>
                      </xsl:when>
                      <xsl:otherwise>
                        <xsl:value-of select=""Source/Name""/>
                      </xsl:otherwise>
                    </xsl:choose>
                    <br />
                    <p style=""margin: 0; padding: 0; font-size: 0.8em;"">
                      <xsl:value-of select=""Source/Description"" />
                    </p>
                  </td>
                  <td>
                    <xsl:attribute name=""style"">
                      <xsl:choose>
                        <xsl:when test=""StatusCode/StatusCode = 4 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#2c2c2c; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 4"">
                          font-family:Arial,sans-serif; background:#464646; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 3 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#b3b3b3;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 3"">
                          font-family:Arial,sans-serif; background:#cccccc;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 2 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#ff1325; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 2"">
                          font-family:Arial,sans-serif; background:#ff3f2c; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 1 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#fd0;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 1"">
                          font-family:Arial,sans-serif; background:#e6a100;
                        </xsl:when>
                        <xsl:when test=""(position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#0082ca; color: #fff;
                        </xsl:when>
                        <xsl:otherwise>
                          font-family:Arial,sans-serif; background:#008fb1; color: #fff;
                        </xsl:otherwise>
                      </xsl:choose>
                    </xsl:attribute>
                    <xsl:choose>
                      <xsl:when test=""Application/WebSite != ''"">
                        <a>
                          <xsl:attribute name=""style"">
                            <xsl:choose>
                              <xsl:when test=""StatusCode/StatusCode = 4"">
                                color: #fff;
                              </xsl:when>
                              <xsl:when test=""StatusCode/StatusCode = 3"">
                                color: #000;
                              </xsl:when>
                              <xsl:when test=""StatusCode/StatusCode = 2"">
                                color: #fff;
                              </xsl:when>
                              <xsl:when test=""StatusCode/StatusCode = 1"">
                                color: #000;
                              </xsl:when>
                              <xsl:otherwise>
                                color: #fff;
                              </xsl:otherwise>
                            </xsl:choose>
                          </xsl:attribute>
                          <xsl:attribute name=""href"">
                            <xsl:value-of select=""Application/WebSite"" />
                          </xsl:attribute>
                          <xsl:value-of select=""Application/Name""/>
                        </a>
                      </xsl:when>
                      <xsl:otherwise>
                        <xsl:value-of select=""Application/Name""/>
                      </xsl:otherwise>
                    </xsl:choose>
                    <br />
                    <p style=""margin: 0; padding: 0; font-size: 0.8em;"">
                      <xsl:value-of select=""Application/Description"" />
                    </p>
                  </td>
                  <td>
                    <xsl:attribute name=""style"">
                      <xsl:choose>
                        <xsl:when test=""StatusCode/StatusCode = 4 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#2c2c2c; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 4"">
                          font-family:Arial,sans-serif; background:#464646; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 3 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#b3b3b3;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 3"">
                          font-family:Arial,sans-serif; background:#cccccc;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 2 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#ff1325; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 2"">
                          font-family:Arial,sans-serif; background:#ff3f2c; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 1 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#fd0;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 1"">
                          font-family:Arial,sans-serif; background:#e6a100;
                        </xsl:when>
                        <xsl:when test=""(position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#0082ca; color: #fff;
                        </xsl:when>
                        <xsl:otherwise>
                          font-family:Arial,sans-serif; background:#008fb1; color: #fff;
                        </xsl:otherwise>
                      </xsl:choose>
                    </xsl:attribute>
                    <xsl:choose>
                      <xsl:when test=""Category/WebSite != ''"">
                        <a>
                          <xsl:attribute name=""style"">
                            <xsl:choose>
                              <xsl:when test=""StatusCode/StatusCode >= 2"">
                                color: #fff;
                              </xsl:when>
                              <xsl:when test=""StatusCode/StatusCode = 1"">
                                color: #000;
                              </xsl:when>
                              <xsl:otherwise>
                                color: #fff;
                              </xsl:otherwise>
                            </xsl:choose>
                          </xsl:attribute>
                          <xsl:attribute name=""href"">
                            <xsl:value-of select=""Category/WebSite"" />
                          </xsl:attribute>
                          <xsl:value-of select=""Category/Name""/>
                        </a>
                      </xsl:when>
                      <xsl:otherwise>
                        <xsl:value-of select=""Category/Name""/>
                      </xsl:otherwise>
                    </xsl:choose>
                    <br />
                    <p style=""margin: 0; padding: 0; font-size: 0.8em;"">
                      <xsl:value-of select=""Category/Description"" />
                    </p>
                  </td>
                  <td>
                    <xsl:attribute name=""style"">
                      <xsl:choose>
                        <xsl:when test=""StatusCode/StatusCode = 4 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#2c2c2c; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 4"">
                          font-family:Arial,sans-serif; background:#464646; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 3 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#b3b3b3;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 3"">
                          font-family:Arial,sans-serif; background:#cccccc;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 2 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#ff1325; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 2"">
                          font-family:Arial,sans-serif; background:#ff3f2c; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 1 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#fd0;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 1"">
                          font-family:Arial,sans-serif; background:#e6a100;
                        </xsl:when>
                        <xsl:when test=""(position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#0082ca; color: #fff;
                        </xsl:when>
                        <xsl:otherwise>
                          font-family:Arial,sans-serif; background:#008fb1; color: #fff;
                        </xsl:otherwise>
                      </xsl:choose>
                    </xsl:attribute>
                    <xsl:value-of select=""LogText""/>
                  </td>
                  <td>
                    <xsl:attribute name=""style"">
                      <xsl:choose>
                        <xsl:when test=""StatusCode/StatusCode = 4 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#2c2c2c; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 4"">
                          font-family:Arial,sans-serif; background:#464646; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 3 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#b3b3b3;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 3"">
                          font-family:Arial,sans-serif; background:#cccccc;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 2 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#ff1325; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 2"">
                          font-family:Arial,sans-serif; background:#ff3f2c; color: #fff;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 1 and (position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#fd0;
                        </xsl:when>
                        <xsl:when test=""StatusCode/StatusCode = 1"">
                          font-family:Arial,sans-serif; background:#e6a100;
                        </xsl:when>
                        <xsl:when test=""(position() mod 2) != 0"">
                          font-family:Arial,sans-serif; background:#0082ca; color: #fff;
                        </xsl:when>
                        <xsl:otherwise>
                          font-family:Arial,sans-serif; background:#008fb1; color: #fff;
                        </xsl:otherwise>
                      </xsl:choose>
                    </xsl:attribute>
                    <xsl:value-of select=""StatusCode/Name""/>
                  </td>
                </tr>
              </xsl:for-each>
            </tbody>
          </table>

          <xsl:choose>
            <xsl:when test=""count(Integrations/Integration) &gt; 0"">
              <h4>
                Integration(s) that may be affected
              </h4>
              <xsl:for-each select=""Integrations/Integration"">
                <xsl:sort order=""ascending"" select=""Name""/>
                <xsl:choose>
                  <xsl:when test=""position() > 1"">
                    <br />
                  </xsl:when>
                </xsl:choose>
                <table class=""integrations"" style=""border-collapse:collapse;border-spacing:0;width:100%;border-style:solid;border-width:1px;border-color:#ccc;"">
                  <thead>
                    <tr>
                      <th style=""text-align:left; background-color:#000000; font-weight:bold;font-family:Arial,sans-serif;font-size:1.0em;padding:0.62em 0.31em;"">
                        <a target=""_blank"" style=""color:#FFFFFF;"">
                          <xsl:attribute name=""href"">
                            <xsl:value-of select=""//WebClientUrl"" />Repository/Integration/<xsl:value-of select=""IntegrationId""/>
                          </xsl:attribute>
                          <xsl:value-of select=""Name"" />
                        </a>
                      </th>
                    </tr>
                  </thead>
                  <tbody>
                    <tr>
                      <td style=""font-family:Arial,sans-serif;"">
                        <p style=""margin: 0; padding: 0;"">
                          Description: <xsl:value-of select=""Description"" />
                        </p>
                        <br/>
                        <table class=""integration"" style=""border-collapse:collapse;border-spacing:0;width:100%;border-style:solid;border-width:1px;border-color:#ccc;"">
                          <colgroup>
                            <col style=""width: 30%;"" />
                            <col style=""width: 70%;"" />
                          </colgroup>
                          <thead>
                            <tr>
                              <th style=""text-align: left;font-family:Arial,sans-serif;font-size:1.0em;padding:0.62em 0.31em;overflow:hidden;background:#eaeaea;color:#FFFFFF;background-color:#0082ca;"">Custom Field</th>
                              <th style=""text-align: left;font-family:Arial,sans-serif;font-size:1.0em;padding:0.62em 0.31em;overflow:hidden;background:#eaeaea;color:#FFFFFF;background-color:#0082ca;"">Value(s)</th>
                            </tr>
                          </thead>
                          <tbody>
                            <xsl:for-each select=""CustomFields/CustomField"">
                              <xsl:sort order=""ascending"" select=""Name""/>
                              <tr>

                                <td>
                                  <xsl:choose>
                                    <xsl:when test=""(position() mod 2) != 0"">
                                      <xsl:attribute name=""style"">
                                        font-family:Arial,sans-serif;font-weight: bold; width: 30%; background-color: #fafafa;
                                      </xsl:attribute>
                                    </xsl:when>
                                    <xsl:otherwise>
                                      <xsl:attribute name=""style"">
                                        font-family:Arial,sans-serif;font-weight: bold; width: 30%; background-color: #eaeaea;
                                      </xsl:attribute>
                                    </xsl:otherwise>
                                  </xsl:choose>

                                  <xsl:attribute name=""colrow"">
                                    <xsl:value-of select=""count(CustomValues/CustomValue)""/>
                                  </xsl:attribute>
                                  <xsl:value-of select=""Name""/>
                                </td>
                                <td style=""font-family:Arial,sans-serif;width:70%;"">
                                  <xsl:choose>
                                    <xsl:when test=""(position() mod 2) != 0"">
                                      <xsl:attribute name=""style"">
                                        width: 70%; background-color: #fafafa;
                                      </xsl:attribute>
                                    </xsl:when>
                                    <xsl:otherwise>
                                      <xsl:attribute name=""style"">
                                        width: 70%; background-color: #eaeaea;
                                      </xsl:attribute>
                                    </xsl:otherwise>
                                  </xsl:choose>
                                  <xsl:for-each select=""CustomValues/CustomValue"">
                                    <xsl:sort order=""ascending"" select=""Value""/>
                                    <div>
                                      <xsl:choose>
                                        <xsl:when test=""position() > 1"">
                                          <xsl:attribute name=""style"">
                                            font-family:Arial,sans-serif;padding-top:0.62em; padding-bottom:0.62em; border-top: 0.0626em solid #ccc;
                                          </xsl:attribute>
                                        </xsl:when>
                                        <xsl:otherwise>
                                          <xsl:attribute name=""style"">
                                            font-family:Arial,sans-serif;padding-top:0.62em; padding-bottom:0.62em;
                                          </xsl:attribute>
                                        </xsl:otherwise>
                                      </xsl:choose>
                                      <xsl:choose>
                                        <xsl:when test=""ValueType = 'Text'"">
                                          <xsl:choose>
                                            <xsl:when test=""WebSite != ''"">
                                              <a target=""_blank"" style=""color: #0082ca;"">
                                                <xsl:attribute name=""href"">
                                                  <xsl:value-of select=""WebSite""/>
                                                </xsl:attribute>
                                                <xsl:value-of select=""Value"" />
                                              </a>
                                            </xsl:when>
                                            <xsl:otherwise>
                                              <xsl:value-of select=""Value""/>
                                            </xsl:otherwise>
                                          </xsl:choose>
                                        </xsl:when>
                                        <xsl:otherwise>
                                          Filename:
                                          <a target=""_blank"" style=""color: #0082ca;"">
                                            <xsl:attribute name=""href"">
                                              <xsl:value-of select=""//WebClientUrl"" />CustomValues/File/<xsl:value-of select=""CustomValueId""/>
                                            </xsl:attribute>
                                            <xsl:value-of select=""Value"" />
                                          </a>
                                        </xsl:otherwise>
                                      </xsl:choose>
                                      <br/>
                                      <p style=""margin: 0; padding: 0; font-size: 0.8em;"">
                                        Description: <xsl:value-of select=""Description"" />
                                      </p>
                                    </div>
                                  </xsl:for-each>
                                </td>
                              </tr>
                            </xsl:for-each>
                          </tbody>
                        </table>
                      </td>
                    </tr>
                  </tbody>
                </table>
              </xsl:for-each>
            </xsl:when>
          </xsl:choose>
          <hr style=""margin: 1.8em 0;"" />
        </xsl:for-each>
        <p style=""font-size: 0.8em;"">
          This alarm was sent at <xsl:value-of select=""translate(substring(Created,1,19),'T',' ')"" /> from IM Monitoring Service on environment '<xsl:value-of select=""Environment"" />' in version <xsl:value-of select=""Version""  />,  customer '<xsl:value-of select=""Customer"" />' using plugin Email-Plugin.
        </p>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>"
        };
    }
}
