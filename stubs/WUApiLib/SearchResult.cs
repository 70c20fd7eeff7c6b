// Stand-in for the Windows Update Agent API (WUApiLib): the updates a search found.
namespace WUApiLib
{
    public class SearchResult
    {
        public SearchResult(UpdateCollection updates)
        {
            Updates = updates;
        }

        public UpdateCollection Updates { get; }
    }
}
