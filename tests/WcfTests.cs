/*
 * Integration tests that post hand-built SOAP envelopes to the hosted service and check the raw
 * reply text. Every test goes through Soap, which wraps a body in an envelope, sets the SOAPAction
 * header from the operation name and hands the request to Host.Send. Assertions match substrings
 * rather than parsing the XML.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

public class WcfTests
{
    static HttpResponseMessage Soap(string action, string body)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, Host.Url + "Service1.svc")
        {
            Content = new StringContent("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + body + "</s:Body></s:Envelope>", Encoding.UTF8, "text/xml")
        };
        // The header value is wrapped in literal quotes and built from the contract namespace plus
        // the operation name.
        request.Headers.Add("SOAPAction", "\"http://tempuri.org/IService1/" + action + "\"");
        return Host.Send(request);
    }

    [Fact]
    public void GetData_answers_the_value_over_soap()
    {
        var response = Soap("GetData", "<GetData xmlns=\"http://tempuri.org/\"><value>5</value></GetData>");
        Assert.Contains("<GetDataResult>You entered: 5</GetDataResult>", response.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void GetDataUsingDataContract_appends_suffix_only_when_BoolValue_is_true()
    {
        const string ns = "xmlns:a=\"http://schemas.datacontract.org/2004/07/inPICountService\"";
        string on = Soap("GetDataUsingDataContract", "<GetDataUsingDataContract xmlns=\"http://tempuri.org/\"><composite " + ns + "><a:BoolValue>true</a:BoolValue><a:StringValue>Hi</a:StringValue></composite></GetDataUsingDataContract>").Content.ReadAsStringAsync().Result;
        // Matching from "StringValue>" onward ignores whichever namespace prefix the reply puts on
        // the element.
        Assert.Contains("StringValue>HiSuffix<", on);

        string off = Soap("GetDataUsingDataContract", "<GetDataUsingDataContract xmlns=\"http://tempuri.org/\"><composite " + ns + "><a:BoolValue>false</a:BoolValue><a:StringValue>Hi</a:StringValue></composite></GetDataUsingDataContract>").Content.ReadAsStringAsync().Result;
        // The "<" right after "Hi" proves no suffix was appended.
        Assert.Contains("StringValue>Hi<", off);
    }

    [Fact]
    public void GetDataUsingDataContract_without_composite_answers_a_fault()
    {
        var response = Soap("GetDataUsingDataContract", "<GetDataUsingDataContract xmlns=\"http://tempuri.org/\"/>");
        // A missing composite comes back as a SOAP fault with HTTP status 500.
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains("<s:Fault>", response.Content.ReadAsStringAsync().Result);
    }
}
