using System.Security;

namespace Valralin.TallySync.Tally;

/// <summary>
/// Requests for Tally's own XML object export, for data the flat reports cannot shape.
/// </summary>
public static class TallyRequests
{
    /// <summary>
    /// Every stock item as a <c>STOCKITEM NAME="…"</c> element carrying its <c>GSTDETAILS.LIST</c>
    /// (with <c>STATEWISEDETAILS.LIST/RATEDETAILS.LIST</c>) and <c>HSNDETAILS.LIST</c> history, the
    /// shape <see cref="StockItemGstParser"/> reads.
    /// </summary>
    public static string StockItemGstDetails(string companyName) =>
        "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Collection</TYPE><ID>ValralinStockItemGst</ID></HEADER>"
        + "<BODY><DESC><STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>"
        + $"<SVCURRENTCOMPANY>{SecurityElement.Escape(companyName)}</SVCURRENTCOMPANY></STATICVARIABLES>"
        + "<TDL><TDLMESSAGE><COLLECTION NAME=\"ValralinStockItemGst\" ISMODIFY=\"No\"><TYPE>StockItem</TYPE>"
        + "<FETCH>Name,GSTDetails,HSNDetails</FETCH></COLLECTION></TDLMESSAGE></TDL>"
        + "</DESC></BODY></ENVELOPE>";
}
