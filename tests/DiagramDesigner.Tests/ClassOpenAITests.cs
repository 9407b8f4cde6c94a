using System.Threading.Tasks;
using System.Web;
using DiagramDesigner.Infrastructure;
using Xunit;

namespace DiagramDesigner.Tests
{
    /// <summary>
    /// The AI requests of the expression editor and the regex tester, sent to the AIServer of the
    /// designer's settings, here the test's server.
    /// </summary>
    public class ClassOpenAITests : LocalServer
    {
        public ClassOpenAITests() => Settings.Instance.AIServer = server + "processagent/openai.php";

        [Fact]
        public async Task ExpressionRequest_PostsTheQuestionToTheAIServer_AndReturnsTheAnswerTrimmed()
        {
            var answered = Answer(200, "{\"choices\":[{\"text\":\"?? Get-Date \\n\"}]}");
            string answer = await new ClassOpenAI().SendExpressionRequest("today's date", 30);
            answered.Wait();

            var form = HttpUtility.ParseQueryString(body);
            Assert.Equal("POST", method);
            Assert.Equal("/processagent/openai.php", url);
            Assert.Equal("Asnwer this question for PowerShell in a single line without comments: today's date", form["Prompt"]);
            Assert.Equal("2000", form["MaxTokens"]);
            Assert.Equal("30", form["Timeout"]);
            Assert.Equal("Get-Date", answer);
        }

        [Fact]
        public async Task OneLineRequest_ReturnsTheLongestLineOfTheAnswer()
        {
            var answered = Answer(200, @"{""choices"":[{""text"":""Pattern:\n^[0-9]{4}-[0-9]{2}$""}]}");
            string answer = await new ClassOpenAI().SendRequestOneLine("year and month", "2000", "0", 240);
            answered.Wait();

            Assert.Equal("0", HttpUtility.ParseQueryString(body)["Temperature"]);
            Assert.Equal("^[0-9]{4}-[0-9]{2}$", answer);
        }

        [Fact]
        public async Task ServerError_GivesAnEmptyAnswer()
        {
            var answered = Answer(500, "model overloaded");
            string answer = await new ClassOpenAI().SendExpressionRequest("today's date", 30);
            answered.Wait();

            Assert.Equal("", answer);
        }
    }
}
