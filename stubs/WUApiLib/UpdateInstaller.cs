// Stand-in for the Windows Update Agent API (WUApiLib): installs the updates in wua.xml and
// appends each to the history. An update's installResult attribute, when set, is its result.
using System;
using System.Linq;
using System.Xml.Linq;

namespace WUApiLib
{
    public class UpdateInstaller
    {
        public UpdateCollection Updates { get; set; }

        /// <summary>
        /// Fails when any update fails; a reboot is required when any installed update needs one.
        /// </summary>
        public UpdateResult Install()
        {
            var resultCode = OperationResultCode.orcSucceeded;
            var rebootRequired = false;

            WuaStore.Change(root =>
            {
                foreach (var element in Updates.Select(update => WuaStore.Find(root, update)))
                {
                    var code = element.Attribute("installResult") is { } result
                        ? (OperationResultCode)Enum.Parse(typeof(OperationResultCode), result.Value)
                        : OperationResultCode.orcSucceeded;

                    if (code == OperationResultCode.orcSucceeded)
                    {
                        element.SetAttributeValue("installed", true);
                        rebootRequired |= (bool?)element.Attribute("reboot") ?? false;
                    }
                    else
                    {
                        resultCode = OperationResultCode.orcFailed;
                    }

                    root.Element("history").Add(new XElement("entry", new XAttribute("date", DateTime.Now),
                        new XAttribute("title", (string)element.Attribute("title")),
                        new XAttribute("operation", UpdateOperation.uoInstallation), new XAttribute("result", code)));
                }
            });

            return new UpdateResult(resultCode, rebootRequired);
        }
    }
}
