/*
 * Holds a user-context RDF graph and reads the component's country and language from it. Callers
 * fill UserContext, for example through LoadFromTurtleString, before asking for knowledge. The
 * helpers turn short "sc:" names into full URIs under TurtleBuilder.Namespace, find the subjects
 * of a given rdf:type and read property values back as strings. GetComponentKnowledge reads under
 * ExecutionLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Solution.ServiceCore.Helpers;
using Solution.Types.InferenceEngine;
using VDS.RDF;
using VDS.RDF.Parsing;

namespace Solution.InferenceEngineCore.Reasoners
{
	public interface ISolutionReasoner
	{
		TurtleGraph UserContext { get; }
		ComponentKnowledge GetComponentKnowledge();
	}

	// A dotNetRDF graph that reads Turtle text, with the sc: prefix for writing.
	public class TurtleGraph : Graph
	{
		public TurtleGraph() {
			NamespaceMap.AddNamespace("sc", new Uri(TurtleBuilder.Namespace));
		}

		public void LoadFromTurtleString(string ttl) {
			// Malformed Turtle makes the parser throw.
			new TurtleParser().Load(this, new StringReader(ttl));
		}
	}

	// Reasons over the user context alone.
	public class SimpleReasoner : ISolutionReasoner
	{
		protected readonly object ExecutionLock = new object();
		private readonly TurtleGraph _userContext = new TurtleGraph();

		public TurtleGraph UserContext {
			get { return _userContext; }
		}

		// The country and language of the context's sc:Component entry; empty when there is none.
		public ComponentKnowledge GetComponentKnowledge() {
			lock(ExecutionLock) {
				var component = new ComponentKnowledge();
				// When several sc:Component subjects exist, the last one visited overwrites the
				// earlier values, and a missing property leaves an empty string.
				foreach(INode subject in Subjects(UserContext, "Component")) {
					component.Country = Value(UserContext, subject, "country");
					component.Language = Value(UserContext, subject, "language");
				}
				return component;
			}
		}

		#region Graph helpers
		protected static INode Node(string id) {
			// Both Node("sc:country") and Node("country") give urn:solution:sc#country.
			return new UriNode(new Uri(TurtleBuilder.Namespace + (id.StartsWith("sc:") ? id.Substring(3) : id)));
		}

		// A resource sc:Name as "sc:Name", a literal as its value.
		protected static string Id(INode node) {
			// Any node that is not a URI node is read as a literal.
			var uriNode = node as IUriNode;
			if(uriNode == null)
				return ((ILiteralNode)node).Value;
			string uri = uriNode.Uri.AbsoluteUri;
			// urn:solution:sc#Name becomes "sc:Name", and a URI outside the namespace is returned
			// whole.
			return uri.StartsWith(TurtleBuilder.Namespace) ? "sc:" + uri.Substring(TurtleBuilder.Namespace.Length) : uri;
		}

		protected static List<INode> Subjects(IGraph graph, string type) {
			// Subjects whose rdf:type is sc:<type>.
			return graph.GetTriplesWithPredicateObject(new UriNode(new Uri(RdfSpecsHelper.RdfType)), Node(type)).Select(t => t.Subject).ToList();
		}

		protected static List<string> Values(IGraph graph, INode subject, string property) {
			return graph.GetTriplesWithSubjectPredicate(subject, Node(property)).Select(t => Id(t.Object)).ToList();
		}

		protected static string Value(IGraph graph, INode subject, string property) {
			// The first value in triple order; an absent property gives an empty string.
			return Values(graph, subject, property).FirstOrDefault() ?? string.Empty;
		}
		#endregion
	}
}
