// Stand-in for the Windows Update Agent API (WUApiLib): one update of wua.xml.
namespace WUApiLib
{
    public class Update
    {
        public Update(string id, string title)
        {
            Id = id;
            Title = title;
        }

        internal string Id { get; }

        public string Title { get; }
    }
}
