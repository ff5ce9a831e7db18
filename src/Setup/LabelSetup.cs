/*
 * Holds the label that the tests join with folder suffixes under LocalAppData.
 */
namespace Setup {
    public static class LabelSetup {
        public const string LabelNameNoSpace = "Security";
    }
}
