/*
 * Wraps instrument control-tree values for readback. ContentImpl takes a snapshot of one node's
 * value, unit, help and status. Readback registers its node with the bag's tracker, and on every
 * data change it swaps in a new ContentImpl and raises ContentChanged.
 */
using System;
using Brimerel.Interfaces.InstrumentAccess_V1.Control;
using Brimerel.Prometheus.Cmd.Net.InstrumentControl;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Manager.Client;

namespace Brimerel.Prometheus.Access.Control {
    #region Content
    internal class ContentImpl : IContent {
        internal ContentImpl(ControlTreeData data) {
            // A null snapshot leaves every text empty and sets status -1.
            if(null==data) {
                Content = null;
                Help = null;
                Unit = null;
                Status = -1;
            } else {
                Content = data.Value;
                Unit = data.Unit;
                Help = data.Help;
                // Clears the top bit before matching. Only the five listed states keep their
                // value; any other state becomes -1.
                DataStatus status = data.Status & ((DataStatus)0X7FFFFFFF);
                switch (status) {
                    case (DataStatus.IsValid):
                    case (DataStatus.IsReadable):
                    case (DataStatus.ExistsButNotReadable):
                    case (DataStatus.ExistsButError):
                    case (DataStatus.OnlyExistsTemporary): {
                            Status = (int)status;
                            break;
                        }
                    default: {
                            Status = -1;
                            break;
                        }
                }
            }
        }

        public string Content { get; private set; }

        public string Unit { get; private set; }

        public int Status { get; private set; }

        public string Help { get; private set; }
    }
    #endregion

    #region Readback
    internal class Readback : IReadback {
        internal Readback(InstrumentValues.InstrumentValuesImpl box, ulong node, string name) {
            // Starts with a placeholder whose status is -1, which is replaced by the tracked
            // node's current data once the change handler is attached.
            this.Content = new ContentImpl(null);
            this.InstrumentValues = box;
            InfoBag infoBag = this.InstrumentValues.InfoBag;
            Node = infoBag.Track(new Brimerel.Prometheus.Data.ControlTreeHandle(node), name);
            Node.DataChanged += Node_DataChanged;
            Content = new ContentImpl(Node.Data);
        }

        private void Node_DataChanged(object sender, ControlTreeDataEventArgs e) {
            // Each change builds a new ContentImpl rather than changing the old one, so a Content
            // value already read stays as it was.
            ContentImpl newValue = new ContentImpl(e.TreeData);
            this.Content = newValue;
            EventHandler<ContentChangedEventArgs> handler = ContentChanged;
            if (null != newValue && null != handler) {
                try {
                    handler(this, new ContentChangedEventArgsImpl(newValue));
                }catch {
                    /*shutdown is no error*/
                }
            }
        }

        internal InstrumentValues.InstrumentValuesImpl InstrumentValues { get; private set; }
        internal FullNodeInfo Node { get; private set; }

        #region IReadback implementation
        /// <summary>
        /// The name comes from the tracked node, not from the name passed to the constructor.
        /// </summary>
        public virtual string Name {
            get {
                return Node.Name;
            }
        }

        public IContent Content { get; private set; }

        public event EventHandler<ContentChangedEventArgs> ContentChanged;

        #endregion
    }
    #endregion
}
