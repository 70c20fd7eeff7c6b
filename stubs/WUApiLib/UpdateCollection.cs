// Stand-in for the Windows Update Agent API (WUApiLib): a list of updates.
using System.Collections.Generic;

namespace WUApiLib
{
    public class UpdateCollection : List<Update>
    {
    }
}
