/*
 * WCF proxy for the alert service: each method passes its arguments to the IAlertService channel
 * that ClientBase opens and returns the result unchanged. Every call carries the caller's sid
 * first; XML strings and ids are sent as given. Faults and communication errors from the channel
 * reach the caller.
 */
namespace Lanralin.CoreClient.Services {
    public class AlertServiceClient : System.ServiceModel.ClientBase<Lanralin.Core.IAlertService>, Lanralin.Core.IAlertService {
        
        /// <summary>
        /// Binding and endpoint come only from the caller; nothing is read from configuration here.
        /// </summary>
        public AlertServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string GetProperty(string sid, string prop) {
            return base.Channel.GetProperty(sid, prop);
        }
        
        public Lanralin.Core.AlertsOccurred GetAlertsOccurred(string sid, System.DateTime lastRequest) {
            return base.Channel.GetAlertsOccurred(sid, lastRequest);
        }
        
        public Lanralin.Core.Alert GetAlert(string sid, string alertId, bool refreshData) {
            return base.Channel.GetAlert(sid, alertId, refreshData);
        }
        
        /// <summary>
        /// Sends alert XML and gets back an Alert object rebuilt by the service.
        /// </summary>
        public Lanralin.Core.Alert ResetAlertData(string sid, string alertXml) {
            return base.Channel.ResetAlertData(sid, alertXml);
        }

        public Lanralin.Core.Alert RefreshAlertToEdit(string sid, string alertXml, bool refreshParams) {
            return base.Channel.RefreshAlertToEdit(sid, alertXml, refreshParams);
        }

        public Lanralin.Core.Alert[] GetAlerts(string sid, string item, bool refreshData) {
            return base.Channel.GetAlerts(sid, item, refreshData);
        }
        
        public Lanralin.Core.Alert[] GetAlertsToEdit(string sid, string item) {
            return base.Channel.GetAlertsToEdit(sid, item);
        }
        
        public Lanralin.Core.AlertTemplateInfo[] GetAlertsTemplates(string sid, string item) {
            return base.Channel.GetAlertsTemplates(sid, item);
        }
        
        public Lanralin.Core.Alert CreateAlert(string sid, string templateId, string item) {
            return base.Channel.CreateAlert(sid, templateId, item);
        }
        
        public string ModifyAlert(string sid, string alertXml) {
            return base.Channel.ModifyAlert(sid, alertXml);
        }
        
        /// <summary>
        /// Takes an integer alert id, unlike GetAlert, which takes a string alertId.
        /// </summary>
        public string DeleteAlert(string sid, int alertId) {
            return base.Channel.DeleteAlert(sid, alertId);
        }
    }
}
