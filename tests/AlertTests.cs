/*
 * Tests one alert through its whole life against the shared Core fixture: it is made from a
 * template, edited through XML from Xml, fired by moving the watched value past its threshold,
 * reset and then deleted. The steps share one alert and must run in this order. Each later check
 * assumes the edit has already set the threshold one above the starting last price.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Lanralin.Core;
using Xunit;

namespace Lanralin.CoreClient.Tests
{
    [Collection("Core")]
    public class AlertTests
    {
        readonly CoreFixture f;

        public AlertTests(CoreFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// Builds the XML that ModifyAlert, RefreshAlertToEdit and ResetAlertData take. It copies
        /// the alert's id, template, item, field and condition, but uses the given value in place
        /// of a.Value.
        /// </summary>
        static string Xml(Alert a, double value)
        {
            return new XElement("Alert", new XAttribute("Id", a.Id), new XAttribute("TemplateId", a.TemplateId), new XAttribute("Item", a.Item),
                new XAttribute("Field", a.Field), new XAttribute("Condition", a.Condition), new XAttribute("Value", value)).ToString();
        }

        [Fact]
        public void AlertIsMadeChangedFiredAndDeleted()
        {
            Assert.Equal("50", f.Core.GetAlertsEnvProperty("MaxAlerts"));
            Assert.Equal(new[] { "above", "below" }, f.Core.GetAlertsTemplates("POLI").Select(t => t.Id));
            double now = double.Parse((string)f.Core.GetData("POLI", "last"), CultureInfo.InvariantCulture);
            Alert a = f.Core.CreateAlert("above", "POLI");
            Assert.Equal(("POLI", "last", ">", now), (a.Item, a.Field, a.Condition, a.Value));

            Assert.Equal("", f.Core.ModifyAlert(Xml(a, now + 1)));
            Assert.Equal(now + 1, f.Core.GetAlert(a.Id.ToString(), false).Value);
            Assert.Contains(f.Core.GetAlerts("POLI", false), x => x.Id == a.Id);
            Assert.Contains(f.Core.GetAlertsToEdit("POLI"), x => x.Id == a.Id);
            // RefreshAlertToEdit is handed a value of 1 and still returns the starting price, so
            // the value in the XML is not what comes back.
            Assert.Equal(now, f.Core.RefreshAlertToEdit(Xml(a, 1), true).Value);

            DateTime before = f.Core.GetAlertsOccurred(DateTime.MinValue).Time;
            // Half a point above the start is still under the threshold of now + 1, so the alert
            // must not fire yet; now + 2 crosses the threshold.
            f.Core.UpdateData("POLI", "last", "", (now + 0.5).ToString(CultureInfo.InvariantCulture));
            Assert.DoesNotContain(f.Core.GetAlertsOccurred(before).Alerts, x => x.Id == a.Id);
            f.Core.UpdateData("POLI", "last", "", (now + 2).ToString(CultureInfo.InvariantCulture));
            AlertsOccurred fired = f.Core.GetAlertsOccurred(before);
            Assert.Contains(fired.Alerts, x => x.Id == a.Id);
            // Asking again from the time of the last answer must not report an alert that was
            // already reported.
            Assert.DoesNotContain(f.Core.GetAlertsOccurred(fired.Time).Alerts, x => x.Id == a.Id);
            Assert.Equal(DateTime.MinValue, f.Core.ResetAlertData(Xml(a, now + 1)).Occurred);

            Assert.Equal("", f.Core.DeleteAlert(a.Id));
            Assert.DoesNotContain(f.Core.GetAlerts("POLI", false), x => x.Id == a.Id);
            // Deleting the same id a second time answers with an ALR error string instead of the
            // empty success string.
            Assert.StartsWith("!error!ALR!", f.Core.DeleteAlert(a.Id));
        }
    }
}
