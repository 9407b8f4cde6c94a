using Rest;
using Xunit;

namespace DiagramDesigner.Tests
{
    /// <summary>
    /// Publishing a version to the orchestration server, as PublishAsOrkestrWindow sends it on one
    /// request object: the version's fields, then the production version's parameters. (The
    /// window itself reaches WPF.)
    /// </summary>
    public class HttpRequestTests : LocalServer
    {
        [Fact]
        public void PublishVersion_UploadsFieldsAsMultipartWithTheAuthorization_ThenSendsParametersAsAFormOnly()
        {
            using (var http = new HttpRequest { Authorization = "Basic cm9ib3Q6cHc=" })
            {
                var answered = Answer(200, "{\"GUID\":\"v1\"}");
                http.AddField("Name", "Invoice 4");
                http.Post(server + "api/processVersion/create").None();
                answered.Wait();
                Assert.StartsWith("multipart/form-data; boundary=", contentType);
                Assert.Contains("name=\"Name\"\r\n\r\nInvoice 4\r\n", body);
                Assert.Equal("Basic cm9ib3Q6cHc=", authorization);

                answered = Answer(200, "ok");
                http.AddParam("ProcessVersionGUID", "v1");
                http.Put(server + "api/process/setProductionVersion").None();
                answered.Wait();
                Assert.Equal("PUT", method);
                Assert.Equal("application/x-www-form-urlencoded", contentType);
                Assert.Equal("ProcessVersionGUID=v1", body);
            }
        }
    }
}
