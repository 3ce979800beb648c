using System;
using Brimerel.Interfaces.InstrumentAccess_V1;
using Brimerel.Interfaces.ExactiveAccess_V1.Control.Acquisition.Workflow;
using Brimerel.Prometheus.Manager.Com;
using System.Collections.Generic;
using Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition;
using Brimerel.Interfaces.ExactiveAccess_V1.Control.Acquisition;
using System.Text;

namespace Brimerel.Prometheus.Access.Control.Acquisition.Workflow
{
	/// <summary>
	/// Generic acquisition workflow: repeatedly some acquisitions with same settings.
	/// </summary>
	internal class AcquisitionWorkflow : IAcquisitionWorkflow
	{
		internal static readonly String EmptyXmlHeader = String.Format("<?xml version=\"1.0\" encoding=\"{0}\" standalone=\"yes\"?>{1}<InstrumentSetupMethod />{1}", Brimerel.Prometheus.Cmd.ServiceCommand.Encoding.WebName, Environment.NewLine);

        #region Constants

		internal const String Continuously = "Continuously";
		internal const String ByCount = "Scans";
		internal const String ByTime = "Minutes";
		internal const String DontWait = "Immediate";
		internal const String ContactClosure = "Contact Closure";
		internal const String ContinueWithOn = "On";
		internal const String ContinueWithStandby = "Standby";
		internal const String ContinueWithOff = "Off";
        #endregion // Constants

        #region IAcquisitionWorkflow

        /// <summary>
        /// Basename of the RAW file.
        /// </summary>
        public String RawFileName { get; set; }

        /// <summary>
        /// Behavior of the instrument after acquisition.
        /// </summary>
        public AcquisitionContinuation Continuation { get; set; }

        /// <summary>
        /// Something to wait for before starting.
        /// </summary>
        public ITrigger Trigger { get; set; }

        /// <summary>
        /// Name of the sample, if accepted by RAW file.
        /// </summary>
        public String SampleName { get; set; }

        /// <summary>
        /// Acquisition comment, if accepted by RAW file.
        /// </summary>
        public String Comment { get; set; }

        #endregion // IAcquisitionWorkflow


        #region Internal Properties

        /// <summary>
        /// Length of pause between the single acquisitions of one overall step, in milliseconds, rounded to seconds.
        /// Has no influence if only one measurement is done.
        /// </summary>
        [Obsolete("property is not to have public visibility, use (I/O)Parameters.GetSingleProcessingDelay, (I/O)Parameters.SetSingleProcessingDelay")]
        public double SingleProcessingDelay { get; set; }
        #endregion // Internal Properties


        #region Methods

        /// <summary>
        /// Make sure the workflow is self consistent.
        /// </summary>
        /// <returns>ChangeResult.Success if it is self consistent, or some error code otherwise.</returns>
        protected static Dictionary<String, String> CreateValueDictionary(IAcquisitionWorkflow workflow, out ChangeResult error)
        {
            error = ChangeResult.Success;
             
            var settings = new Dictionary<String, String>();
            settings["RawFileName"] = workflow.RawFileName ?? "";
            settings["MethodFileName"] = "";

            settings["SampleName"] = workflow.SampleName;
            settings["Comment"] = workflow.Comment;

            if (workflow.Trigger is WaitForContactClosureTrigger) {
                settings["StartMode"] = AcquisitionWorkflow.ContactClosure;
            } 
            else if (workflow.Trigger != null) {
                error = ChangeResult.InvalidArgument;
            } 
            else {
                settings["StartMode"] = AcquisitionWorkflow.DontWait;
            }

            switch (workflow.Continuation) {
                case AcquisitionContinuation.On:
                    settings["StopMode"] = AcquisitionWorkflow.ContinueWithOn;
                    break;
                case AcquisitionContinuation.Standby:
                    settings["StopMode"] = AcquisitionWorkflow.ContinueWithStandby;
                    break;
                case AcquisitionContinuation.Off:
                    settings["StopMode"] = AcquisitionWorkflow.ContinueWithOff;
                    break;
                default:
                    error = ChangeResult.InvalidArgument;
                    break;
            }

            // old C# parameter
            settings["AcquisitionTime"] = AcquisitionWorkflow.Continuously;

            return settings;
        }


        internal static String BuildParameters(IAcquisitionWorkflow workflow, out ChangeResult error) {
            var valueDictionary = CreateValueDictionary(workflow, out error);
            if (error != ChangeResult.Success) {
                return "";
            }

            return InstrumentImplementation.ApplyRunSettings(EmptyXmlHeader, valueDictionary);
        }

        #endregion  // Methods
    }
}
