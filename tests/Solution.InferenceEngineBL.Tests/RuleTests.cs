/*
 * The tests build an inference engine from the "en" knowledge store plus a small context in
 * Turtle-style statements. They then check what the engine infers: problems, symptoms and alerted
 * problems. The remaining tests cover how knowledge store cabinets are read, how schedule lists
 * compare and how the inferences file is written.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Solution.InferenceEngineCore.InferenceEngine;
using Solution.ServiceCore.Helpers;
using Solution.Types.InferenceEngine;
using Solution.Types.InferenceEngine.KnowledgeClasses;
using Xunit;

namespace Solution.InferenceEngineBL.Tests
{
	// The rules that the jobs rest on.
	[Collection("Host")]
	public class RuleTests
	{
		/// <summary>
		/// The context is joined after HostFixture.Prefix. UpdateInferences runs once, so callers
		/// can read the gram at once; later context changes need another UpdateInferences call
		/// before reading.
		/// </summary>
		private static InferenceEngine EngineWithContext(string context) {
			var engine = new InferenceEngine();
			engine.InitializeWithContextTtl(KnowledgeStoreFileHelper.ReadContent("en"), HostFixture.Prefix + context);
			engine.UpdateInferences(string.Empty);
			return engine;
		}

		[Fact]
		public void KnowledgeStoreCabinetIsReadStoredAndMsZip() {
			// The stored cabinet is copied under the "st" name into the knowledge store folder,
			// overwriting any earlier copy, so that ReadContent("st") can read it.
			File.Copy("KnowledgeStore.stored.cab", Path.Combine(ConfigHelper.KnowledgeStoreFolder, "KnowledgeStore.st.cab"), true);
			string expected = File.ReadAllText("KnowledgeStore.en.ttl");
			Assert.Equal(expected, KnowledgeStoreFileHelper.ReadContent("st"));
			Assert.Equal(expected, KnowledgeStoreFileHelper.ReadContent("en"));
			// An unknown language and an empty one both yield an empty string rather than
			// throwing.
			Assert.Equal(string.Empty, KnowledgeStoreFileHelper.ReadContent("xx"));
			Assert.Equal(string.Empty, KnowledgeStoreFileHelper.ReadContent(string.Empty));
		}

		[Fact]
		public void ProblemIsInferredOnlyWhileItsSymptomIsFound() {
			InferenceEngine engine = EngineWithContext("sc:DiskAlmostFull a sc:Instance ; sc:found \"true\" ; sc:timeStamp \"2026-12-10T16:00:00Z\" .");
			Assert.Equal(new[] { "sc:LowDiskSpace" }, engine.GetInferenceGram().Problems.Select(p => p.Id));
			Assert.Equal("2026-12-10T16:00:00Z", engine.GetInferenceGram().Symptoms.Single().TimeStamp);

			// The new value replaces the earlier one.
			engine.UpdateContext(HostFixture.Prefix + "sc:DiskAlmostFull sc:found \"false\" .", false);
			// Inferences are recomputed here so the gram reflects the symptom now being false.
			engine.UpdateInferences(string.Empty);
			Assert.Empty(engine.GetInferenceGram().Symptoms);
			Assert.Empty(engine.GetInferenceGram().Problems);
		}

		[Fact]
		public void AlertedProblemIdsHoldThoseWhoseNextAlertIsMissingOrAhead() {
			InferenceEngine engine = EngineWithContext(
				"sc:Past a sc:AlertedProblem ; sc:computes sc:PastProblem ; sc:nextAlert \"2000-01-01T00:00:00Z\" .\n"
				+ "sc:Ahead a sc:AlertedProblem ; sc:computes sc:AheadProblem ; sc:nextAlert \"2100-01-01T00:00:00Z\" .\n"
				+ "sc:Missing a sc:AlertedProblem ; sc:computes sc:MissingProblem .");
			// Past's next alert has already passed, so only Ahead and Missing remain. Sorting
			// makes the check independent of the order of AlertedProblemIds.
			Assert.Equal(new[] { "sc:AheadProblem", "sc:MissingProblem" }, engine.AlertedProblemIds.OrderBy(id => id));
			// The agent still lists all three alerted problems, whatever their next alert.
			Assert.Equal(3, engine.GetInferenceGram().Agent.AlertedProblems.Count);
		}

		[Fact]
		public void CompareListIsZeroOnlyForTheSameIds() {
			var first = new List<ScheduleKnowledge> { new ScheduleKnowledge { Id = "sc:A" }, new ScheduleKnowledge { Id = "sc:B" } };
			var reordered = new List<ScheduleKnowledge> { new ScheduleKnowledge { Id = "sc:B" }, new ScheduleKnowledge { Id = "sc:A" } };
			// Order is ignored. A shorter list or a differing id gives a nonzero result.
			Assert.Equal(0, InferenceGram.CompareList(first, reordered));
			Assert.NotEqual(0, InferenceGram.CompareList(first, reordered.Take(1).ToList()));
			Assert.NotEqual(0, InferenceGram.CompareList(first, new List<ScheduleKnowledge> { new ScheduleKnowledge { Id = "sc:A" }, new ScheduleKnowledge { Id = "sc:C" } }));
		}

		[Fact]
		public void InferencesFileIsNotPlainXml() {
			string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			SerializationHelper.SerializeToEncryptedXml(EngineWithContext(string.Empty).GetInferenceGram(), path);
			// Assert.Throws requires exactly XmlException, showing the encrypted file cannot be
			// loaded as XML.
			Assert.Throws<XmlException>(() => XDocument.Load(path));
			File.Delete(path);
		}
	}
}
