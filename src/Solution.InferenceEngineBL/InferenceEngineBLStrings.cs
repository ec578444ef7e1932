/*
 * Holds a single string constant naming the module's inference engine.
 */
namespace Solution.InferenceEngineBL
{
    public class InferenceEngineStrings
    {
        public const string InferenceEngine = "InferenceEngineBL.InferenceEngine";
    }
}
