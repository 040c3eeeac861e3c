/*
 * Web actions the app can open in a browser. Each member's Description holds a path segment;
 * ShowTaxReturn's action_tax_return_delivery matches the URL documented on
 * IOpenInWebService.OpenTaxReturnPage.
 */
using System.ComponentModel;

namespace IxraRia.Application.Services;

public enum WebActionType
{
    [Description("action_signatures")]
    RequestSignature,
    [Description("action_link_to_job")]
    LinkJobs,
    [Description("action_access")]
    ManageAccess,
    [Description("action_web")]
    ShowInWeb,
    [Description("action_client_approval")]
    RequestApproval,
    [Description("action_link_to_invoice")]
    LinkToInvoice,
    [Description("action_tax_return_delivery")]
    ShowTaxReturn,
    [Description("action_configure_and_send")]
    ConfigureAndSend,
    [Description("action_multidoc_tax_return_delivery")]
    OpenMultiDocDelivery,
}
