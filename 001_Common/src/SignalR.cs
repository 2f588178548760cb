/*
 * Plain data object carrying job progress details such as action, task, URL and counts; every
 * count is a string, so readers must parse it.
 */
namespace Common {
    public class SignalR {
        public string ActionName { get; set; }
        public string TaskName { get; set; }
        public string URL { get; set; }
        public string SitesCount { get; set; }
        public string ListsCount { get; set; }
        public string Total { get; set; }
        public string ColumnsCount { get; set; }
        public string CtypesCount { get; set; }
        public string ProcessedLists { get; set; }
        public string ProcessedItems { get; set; }
    }
}
