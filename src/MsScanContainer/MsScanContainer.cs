/*
 * Turns acquisition notifications from the instrument connection into the scan container
 * interface. The container subscribes to start, scan-done and end events on the bag's
 * synchronizer. It keeps only events whose server id matches the bag's base id, and re-raises them
 * as acquisition opening, scan arrived, errors and closing events. Each scan is a shared MsScan
 * wrapped in reference-counted MsScanIncarnation handles: the container holds one handle for the
 * latest scan, and every handle it gives out adds a count that its owner must dispose. Noise
 * enumerators and centroid profiles read raw scan memory through pointers, and SpecificProxy
 * resolves named values from the acquisition's information bunches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Brimerel.Prometheus.Data;
using System.Runtime.InteropServices;
using Brimerel.Prometheus.Cmd.Net;
using Brimerel.Interfaces.InstrumentAccess_V1.MsScanContainer;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Manager.Cmd.Net;
using Brimerel.Interfaces.InstrumentAccess_V1;
using Brimerel.Prometheus.Manager.Cmd;
using Brimerel.Prometheus.Manager.Remoting;
using Brimerel.Prometheus.IO;
using Brimerel.Prometheus.FileIO;
using Brimerel.Prometheus.FileIO.DataHeader;
using Brimerel.Prometheus.Data.SharedMemory;

namespace Brimerel.Prometheus.Access.MsScanContainer {
    internal class MsScanContainerImpl : IMsScanContainer {
        /// <summary>
        /// Handle on the most recent scan. It owns one count on its MsScan and is replaced and
        /// disposed only in OnScanArrived.
        /// </summary>
        private MsScanIncarnation m_lastScan;
        private readonly object m_lastScanLock = new object();
        private InfoBag m_bag;
        /// <summary>
        /// Information for the current acquisition. It is replaced only by info with a higher id,
        /// and set to null on Shutdown.
        /// </summary>
        private AcquisitionInfoContainer m_infoContainer;
        private ReflectionBunch m_fileIoBunch = new ReflectionBunch();
        private ScanInfoParser m_scanInfoParser = new ScanInfoParser();

        internal MsScanContainerImpl(InfoBag bag) {
            m_bag = bag;
            var synchronizer = bag.Synchronizer;
            // Starts with an empty container so that scans arriving before any acquisition info
            // still have one to refer to.
            m_infoContainer = new AcquisitionInfoContainer(m_scanInfoParser, null);
            synchronizer.Source.StartAcquisition += StartAcquisitionCallback;
            synchronizer.Source.ScanDone += ScanDoneCallback;
            synchronizer.Source.EndAcquisition += EndAcquisitionCallback;
            bag.ConnectionChanged += Bag_ConnectionChanged;
            // Reads the acquisition that is already running from the service.
            // SetAcquisitionInfoContainer ignores ids that are not newer, so this cannot overwrite
            // info already delivered by StartAcquisitionCallback.
            PickNewStartAcquisition();
        }

        /// <summary>
        /// Detaches from every source event. OnScanArrived(null) then disposes the held scan handle
        /// without raising an event. A second call repeats only the last two steps.
        /// </summary>
        internal void Shutdown() {
	        if(m_bag!=null) {
                var synchronizer = m_bag.Synchronizer;
                m_bag.ConnectionChanged -= Bag_ConnectionChanged;
                synchronizer.Source.StartAcquisition -= StartAcquisitionCallback;
                synchronizer.Source.ScanDone -= ScanDoneCallback;
                synchronizer.Source.EndAcquisition -= EndAcquisitionCallback;
                m_bag = null;
	        }
            m_infoContainer = null;
            OnScanArrived(null);
        }

        #region inContainerChangements

        internal event EventHandler<ErrorsArrivedEventArgs> ErrorsArrived;

        /// <summary>
        /// Keeps only the newest acquisition. For example, while holding id 7, a call with id 7 or
        /// 5 returns early and a call with id 8 replaces the container. The comparison reads
        /// info.Id, so info must not be null.
        /// </summary>
        private void SetAcquisitionInfoContainer(StartAcquisitionInfo info) {
            if (null != m_infoContainer && null != m_infoContainer.AcquisitionInfo && m_infoContainer.AcquisitionInfo.Id >= info.Id) {
                return;
            }
                m_infoContainer = new AcquisitionInfoContainer(m_scanInfoParser, info);
        }

        private void PickNewStartAcquisition() {
            // Asks the bag's service for the start info of the id in use. A reply of any other
            // type leaves the container unchanged.
            StartAcquisitionInfoReply reply = m_bag.Service(new GetStartAcquisitionInfo(m_bag.UsedId)) as StartAcquisitionInfoReply;
            if (null != reply) {
                SetAcquisitionInfoContainer(new StartAcquisitionInfo(reply.ServerId, reply.InitString, reply.TuneData, reply.Trailer, reply.StatusLog, reply.TrueRawFileName));
            }
        }

        #endregion

        #region received callbacks

        private void Bag_ConnectionChanged(object sender, EventArgs e) {
            // After the connection changes, the acquisition state is read again from the service.
            PickNewStartAcquisition();
        }

        private void StartAcquisitionCallback(object sender, StartAcquisitionInfoEventArgs e) {
            StartAcquisitionInfo command = e.Command;
            // Start commands that are not synchronized are ignored entirely. Commands from another
            // server are dropped by comparing the server part of their id with the bag's base id.
            if (e.Command.Synchronized) {
                int callbackBaseId = Id.Server(command.ServerId);
                if (m_bag.BaseId == callbackBaseId) {
                    SetAcquisitionInfoContainer(command);
                    EventHandler<MsAcquisitionOpeningEventArgs> handler = AcquisitionStreamOpening;
                    if(null!=handler) {
                        // The proxy gets no status, trailer or tune-data provider, so listeners
                        // can read only constant values through it.
                        var args = new MsAcquisitionOpeningEventArgsImpl(new SpecificProxy(m_infoContainer, null, null, null));
                        handler(this, args);
                    }
                }
            }
        }

        private void ScanDoneCallback(object sender, ScanDoneInfoEventArgs e) {
            ScanDoneInfo command = e.Command;
            // Uses the same server filter as the start callback, so scans from other servers
            // produce no events.
            int callbackBaseId = Id.Server(command.ServerId);
            if (m_bag.BaseId == callbackBaseId) {
                MsScanIncarnation informationSource = null;
                // A scan without a header raises no scan event and leaves the previous last scan
                // in place.
                if (command.Scan.HasHeader) {
                    informationSource = new MsScanIncarnation(command.Scan, m_infoContainer);
                    OnScanArrived(informationSource);
                }
                if (command.Scan.HasErrorLog) {
                    // -1.0 means the time is unknown. It is kept when the scan had no header or no
                    // StartTime value.
                    double currentTime = -1.0;
                    object rawTime;
                    if (null!=informationSource && informationSource.CommonInformation.TryGetRawValue("StartTime", out rawTime)) {
                        currentTime = (double)rawTime;
                    }
                    // The error log is read as a string from the scan's shared memory. The event
                    // is raised only if the resulting args report themselves valid.
                    var errorsArgs = new ErrorsArrivedEventArgsImpl(currentTime, command.Scan.Chunks.ErrorLog.ContentAsString(command.Scan.SharedMemory));
                    if (errorsArgs.Valid) {
                        EventHandler<ErrorsArrivedEventArgs> handler = ErrorsArrived;
                        if (null != handler) {
                            handler(this, errorsArgs);
                        }
                    }
                }
            }
        }

        private void EndAcquisitionCallback(object sender, EndAcquisitionInfoEventArgs e) {
            int callbackBaseId = Id.Server(e.Command.ServerId);
            if (m_bag.BaseId == callbackBaseId) {
                EventHandler handler = AcquisitionStreamClosing;
                if (null != handler) {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Swaps in the new handle first and then disposes the previous one. That releases its
        /// count on the old MsScan and disposes the MsScan if no other handle still holds it.
        /// </summary>
        private void OnScanArrived(MsScanIncarnation lastScan) {
            lock (m_lastScanLock) {
                MsScanIncarnation cache = m_lastScan;
                m_lastScan = lastScan;
                if(null!=cache) {
                    cache.Dispose();
                }
            }
            EventHandler<MsScanEventArgs> handler = MsScanArrived;
            // A null scan, as passed by Shutdown, raises no event. Exceptions thrown by listeners
            // are caught here and do not reach the synchronizer's callback.
            if (null != m_lastScan && null != handler) {
                try {
                    handler(this, new MsScanEventArgsImpl(m_lastScan));
                }catch {
                    /* shutdown is no error */
                }
            }
        }

        #endregion

        #region IMsScanContainer implementation

        public string DetectorClass {
            get {
                return "Orbitrap";
            }
        }

        /// <summary>
        /// Copies the handle under the lock that OnScanArrived holds while it swaps and disposes it,
        /// and returns a new handle with its own count, which the caller must dispose. Returns null
        /// before the first scan and after Shutdown.
        /// </summary>
        public IMsScan GetLastMsScan() {
            lock (m_lastScanLock) {
                MsScanIncarnation lastScan= m_lastScan;
                return null != lastScan ? new MsScanIncarnation(lastScan) : null;
            }
        }

        public event EventHandler<MsScanEventArgs> MsScanArrived;

        public event EventHandler<MsAcquisitionOpeningEventArgs> AcquisitionStreamOpening;

        public event EventHandler AcquisitionStreamClosing;

        #endregion
    }

    /// <summary>
    /// Reference-counted handle on a shared MsScan. Each constructor adds one to UseCount and
    /// disposing removes it. The MsScan itself is disposed only when an explicit Dispose brings the
    /// count to zero.
    /// </summary>
    internal class MsScanIncarnation : Brimerel.Interfaces.InstrumentAccess_V2.MsScanContainer.IMsScan, IMsScan, IDisposable {
        private MsScan m_hostedElement;
        /// <summary>
        /// Holds 0 or 1. It is set with Interlocked.Exchange so that the body of Dispose runs once
        /// even when several threads call it.
        /// </summary>
        private int m_disposed;

        #region constructors/destructors

        /// <summary>
        /// Shares the source's MsScan rather than copying it. The source must not be disposed yet,
        /// because disposal clears its reference.
        /// </summary>
        internal MsScanIncarnation(MsScanIncarnation informationSource) {
            m_hostedElement = informationSource.m_hostedElement;
            Interlocked.Increment(ref m_hostedElement.UseCount);
        }

        internal MsScanIncarnation(ScanInfo scan, AcquisitionInfoContainer acquisitionInfoContainer) {
            m_hostedElement = new MsScan(scan, acquisitionInfoContainer);
            Interlocked.Increment(ref m_hostedElement.UseCount);
        }

        /// <summary>
        /// The finalizer path only decrements the count; it neither disposes the MsScan nor clears
        /// the reference.
        /// </summary>
        ~MsScanIncarnation() {
            m_disposed = 1;
            Dispose(false);
        }

        protected virtual void Dispose(bool disposeEvenManagedStuff) {
            if (null != m_hostedElement) {
                int useCount = Interlocked.Decrement(ref m_hostedElement.UseCount);
                if (disposeEvenManagedStuff) {
                    // Example: a scan held by the container and by one GetLastMsScan copy has
                    // UseCount 2. Disposing the copy leaves 1, and the container's later Dispose
                    // brings it to 0 and disposes the MsScan. Exceptions from that disposal are
                    // ignored.
                    if (0 == useCount) {
                        try {
                            m_hostedElement.Dispose();
                        } catch { 
                        }
                    }
                    m_hostedElement = null;
                }
            }
        }

        #endregion

        #region IDisposable implementation

        public bool Disposed {
            get {
                return 0 != m_disposed;
            }
        }

        public void Dispose() {
            if (0 != System.Threading.Interlocked.Exchange(ref m_disposed, 1)) {
                return;
            }
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Every member goes through this check. A disposed handle, or a handle whose MsScan was
        /// disposed by another holder, throws ObjectDisposedException instead of reading data.
        /// </summary>
        MsScan VerifyNonDisposed() {
            MsScan hostedElement = m_hostedElement;
            if (null == hostedElement) {
                throw new ObjectDisposedException("MsScanIncarnation");
            }
            if (hostedElement.Disposed) {
                throw new ObjectDisposedException("MsScan");
            }
            return hostedElement;
        }

        #region IMsScan implementation

        public bool GetSpectrum(out IntPtr data, out long size, out int spectrumType) {
            return VerifyNonDisposed().GetSpectrum(out data, out size, out spectrumType);
        }

        public string DetectorName {
            get {
                return VerifyNonDisposed().DetectorName;
            }
        }

        public IInfoContainer CommonInformation {
            get {
                return VerifyNonDisposed().CommonInformation;
            }
        }

        public IInfoContainer SpecificInformation {
            get {
                return VerifyNonDisposed().SpecificInformation;
            }
        }

        public bool AdditiveNoise {
            get {
                return VerifyNonDisposed().AdditiveNoise;
            }
        }

        public IEnumerable<INoiseNode> NoiseBand {
            get {
                return VerifyNonDisposed().NoiseBand;
            }
        }

        public bool HasCentroidInformation {
            get {
                return VerifyNonDisposed().HasCentroidInformation;
            }
        }

        public int? CentroidCount {
            get {
                return VerifyNonDisposed().CentroidCount;
            }
        }

        /// <summary>
        /// Both the V1 and V2 interfaces declare Centroids. The V1 member is implemented explicitly
        /// and routed through MsScan's own V1 implementation.
        /// </summary>
        IEnumerable<ICentroid> IMsScan.Centroids {
            get {
                return ((IMsScan)VerifyNonDisposed()).Centroids;
            }
        }

        public IEnumerable<Brimerel.Interfaces.InstrumentAccess_V2.MsScanContainer.ICentroid> Centroids {
            get {
                return VerifyNonDisposed().Centroids;
            }
        }

        public bool HasProfileInformation {
            get {
                return VerifyNonDisposed().HasProfileInformation;
            }
        }

        public int? ProfileCount {
            get {
                return VerifyNonDisposed().ProfileCount;
            }
        }

        public void GetProfileData(ref double[] masses, ref double[] intensities) {
            VerifyNonDisposed().GetProfileData(ref masses, ref intensities);
        }

        #endregion
    }

    #region NoiseBand

    /// <summary>
    /// Forward-only enumerator over the raw noise section. It holds a count on its MsScan for as
    /// long as it lives, so the MsScan is not disposed by the counting path until this enumerator
    /// is disposed.
    /// </summary>
    internal class NoiseBand : IEnumerator<INoiseNode> {
        private int m_disposed;
        private MsScan m_parent;

        private IntPtr m_noiseSection;
        private int m_noiseElements;
        private INoiseNode m_current;
        private int m_noiseIndex = -1;

        internal NoiseBand(MsScan parent, RawScan scan) {
            m_parent = parent;
            Interlocked.Increment(ref m_parent.UseCount);
            m_noiseSection = scan.NoiseSection;
            // Each node takes three words, and a null section gives zero nodes. For example, 9
            // noise words yield 3 nodes.
            m_noiseElements = scan.NoiseSection == IntPtr.Zero ? 0 : (scan.NoiseWords / 3);
        }

        ~NoiseBand() {
            m_disposed = 1;
            Dispose(false);
        }

        /// <summary>
        /// Follows the same counting rule as MsScanIncarnation: the last explicit release disposes
        /// the parent MsScan.
        /// </summary>
        protected virtual void Dispose(bool disposeEvenManagedStuff) {
            if (null != m_parent) {
                int useCount = Interlocked.Decrement(ref m_parent.UseCount);
                if (disposeEvenManagedStuff) {
                    if (0 == useCount) {
                        try {
                            m_parent.Dispose();
                        } catch {
                        }
                    }
                    m_parent = null;
                }
            }
            m_current = null;
        }


        #region IDisposable Implementation

        public bool Disposed {
            get {
                return 0 != m_disposed;
            }
        }

        public void Dispose() {
            if (0 != Interlocked.Exchange(ref m_disposed, 1)) {
                return;
            }
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region IEnumerator<INoiseNode> Members

        public INoiseNode Current {
            get {
                if (Disposed) {
                    throw new ObjectDisposedException("IEnumerator<INoiseNode>");
                }
                // Current is null before the first MoveNext.
                if (null == m_current) {
                    throw new InvalidOperationException("Enumerator not used in the proper way");
                }
                return m_current;
            }
        }

        object IEnumerator.Current {
            get {
                return Current;
            }
        }

        public bool MoveNext() {
			// Node i starts at byte offset i*12, which is three 4-byte floats. With 3 nodes, index
			// 2 reads bytes 24 to 35. Only the first two floats become mass and intensity; the
			// third is read but not used, and Baseline stays null.
			if (++m_noiseIndex< m_noiseElements) {
				float[] data = new float[3];
				Marshal.Copy(m_noiseSection+m_noiseIndex*12, data, 0, 3);
				m_current = new NoiseNode(data[0], data[1]);
				return true;
			} else {
				// Steps the index back so that repeated calls past the end keep returning false.
				// Current still returns the last node.
				--m_noiseIndex;
				return false;
			}
        }

        public void Reset() {
            // An enumerator cannot be rewound; a fresh one comes from NoiseBandProvider.
            throw new NotSupportedException("Reset for IEnumerator<INoiseNode> is not supported");
        }

        #endregion
    }

    /// <summary>
    /// Noise sequence that holds only a weak reference to its MsScan, so it does not keep the scan
    /// alive by itself. Each enumerator it returns takes a real count on the scan.
    /// </summary>
    internal class NoiseBandProvider : IEnumerable<INoiseNode> {
        private WeakReference m_parent;
        private RawScan m_rawScan;

        internal NoiseBandProvider(MsScan parent, RawScan scan) {
            m_parent = new WeakReference(parent);
            m_rawScan = scan;
        }

        #region IEnumerable<INoiseNode> Members

        public IEnumerator<INoiseNode> GetEnumerator() {
            MsScan parent = m_parent.Target as MsScan;
            if (null != parent) {
                try {
                    // Adds a count for the duration of the check: a result above 1 means some
                    // other holder still has the scan. Example: UseCount 1 becomes 2 and passes,
                    // NoiseBand raises it to 3, and the finally block leaves 2. If nobody held the
                    // scan, 0 becomes 1 and the call throws.
                    int useCount = Interlocked.Increment(ref parent.UseCount);
                    if (1 < useCount && !parent.Disposed) {
                        return new NoiseBand(parent, m_rawScan);
                    }
                }finally {
                    Interlocked.Decrement(ref parent.UseCount);
                }
            }
            throw new ObjectDisposedException("IScan");
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        #endregion
    }

    internal class NoiseNode : MassIntensity, INoiseNode {
        internal NoiseNode(double mass, double intensity) : base(mass,intensity) {
            Baseline = null;
        }

        internal NoiseNode(double mass, double intensity, double baseline) : base(mass,intensity) {
            Baseline = baseline;
        }

        public double? Baseline { get; private set; }
    }
    #endregion

    #region Centroid

    /// <summary>
    /// One peak read from the scan. The feature word packs the id, the flag bits and the charge
    /// byte. The profile pointer, when set, points at raw profile points in the Centroids' memory.
    /// </summary>
    internal class Centroid : Brimerel.Interfaces.InstrumentAccess_V2.MsScanContainer.ICentroid {
        private uint m_feature;
        private double m_mz;
        private double m_intensity;
        private float m_resolution;
        private Centroids m_centroids;

        internal unsafe Centroid(double mz, double intensity, uint feature, Centroids centroids, int* profilePointer, float resolution) {
            m_mz = mz;
            m_intensity = intensity;
            m_feature = feature;
            m_centroids = centroids;
            this.ProfilePointer = profilePointer;
            this.m_resolution = resolution;
        }

        /// <summary>
        /// Masked part of the feature word, kept separate from the flag bits and the charge byte.
        /// </summary>
        internal int CentroidId { get { return (int)(m_feature & 0X3FFFF); } } 
        internal unsafe int* ProfilePointer { get; private set; }

        #region ICentroid Members

        public double Mz {
            get {
                return m_mz;
            }
        }

        public double Intensity {
            get {
                return m_intensity;
            }
        }

        /// <summary>
        /// Each flag is a single bit of the feature word. These properties never return null.
        /// </summary>
        public bool? IsExceptional {
            get {
                return 0 != (m_feature & 0X100000) ? true : false;
            }
        }

        public bool? IsReferenced {
            get {
                return 0 != (m_feature & 0X200000) ? true : false;
            }
        }

        public bool? IsMerged {
            get {
                return 0 != (m_feature & 0X400000) ? true : false;
            }
        }

        public bool? IsFragmented {
            get {
                return 0 != (m_feature & 0X800000) ? true : false;
            }
        }

        /// <summary>
        /// Always returns null, whatever the feature word holds.
        /// </summary>
        public bool? IsMonoisotopic {
            get {
                return null;
            }
        }

        public int? Charge {
            get {
                // The top byte is the charge, and both 0 and 0xFF yield null. For example, a
                // feature word of 0x02000000 gives charge 2.
                switch (m_feature >> 24) {
                    case (0):
                    case (0XFF): {
                            return null;
                        }
                    default: {
                            return (int)(m_feature >> 24);
                        }
                }
            }
        }

        /// <summary>
        /// Decodes the profile points that belong to this peak. Layout at the pointer: an int step
        /// offset accu, an int count, an optional float mass offset when SubSectionOffsetEnabled is
        /// set, then count float intensities.
        /// </summary>
        public unsafe IMassIntensity[] Profile {
            get {
                if (m_centroids.Disposed) throw new ObjectDisposedException("IEnumerator<IPeak>");
                try {
                    int* feature = ProfilePointer;
                    if (feature == null) {
                        // A peak without profile data gives an empty array, not null.
                        return new IMassIntensity[0];
                    }
                    ProfileInfoData data = m_centroids.ProfileInfo;
                    int accu = *feature; ++feature;
					int elements = *feature; ++feature;
                    IMassIntensity[] results = new IMassIntensity[elements];
                    double start = 0;
                    if (data.SubSectionOffsetEnabled) {
                        start = *(float*)feature; ++feature;
                    }
                    double mass;
                    double f2, f4;
                    // The first point's frequency is Frequency + Stepping*accu, and each later
                    // point adds one Stepping. Mass is B/f² + C/f⁴ + start. So with accu 2 and
                    // three points the frequencies are Frequency+2·Stepping, +3·Stepping and
                    // +4·Stepping.
                    double ff = (data.Stepping) * accu;
                    ff = ff + data.Frequency;
                    {
                        float intensity;
                        for (int i = 0; i < elements; ++i) {
                            intensity = *(float*)feature; ++feature;
							f2 = ff * ff;
							f4 = data.B / f2;
							f4 = f4 + (data.C / (f2 * f2));
							mass = f4 + start;
							results[i] = new MassIntensity(mass, intensity);
							ff = ff + (data.Stepping);
                        }
                    }
                    return results;
                }catch(Exception e) {
                    // A failure that happens while the Centroids are disposed is reported as
                    // ObjectDisposedException. Any other failure propagates.
                    if (m_centroids.Disposed) throw new ObjectDisposedException("IEnumerator<IPeak>");
                    throw e;
                }
            }
        }

        public Nullable<double> Resolution {
            get {
                // A zero or negative resolution means none and yields null.
                return (0 < m_resolution) ? new Nullable<double>(m_resolution) : null;
            }
        }
        #endregion
    }
    #endregion

    #region MsScanEventArgsImpl
    /// <summary>
    /// The event args keep the container's handle without adding a count. Each GetScan call returns
    /// a new handle with its own count, which the caller must dispose.
    /// </summary>
    internal class MsScanEventArgsImpl : MsScanEventArgs {
        internal MsScanEventArgsImpl(MsScanIncarnation scan) {
            this.Scan = scan;
        }

        private MsScanIncarnation Scan {
            get; set;
        }

        public override IMsScan GetScan() {
            return new MsScanIncarnation(this.Scan);
        }
    }
    #endregion

    #region SpecificProxy
    /// <summary>
    /// Named-value lookup over the acquisition's bunches. A provider is kept only when its size
    /// matches its bunch's size; otherwise lookups for that source return false.
    /// </summary>
    internal class SpecificProxy : IInfoContainer {
        private AcquisitionInfoContainer m_infoContainer;
        private DataProvider m_statusProvider;
        private DataProvider m_trailerProvider;
        private DataProvider m_tuneDataProvider;

        internal SpecificProxy(AcquisitionInfoContainer infoContainer,
                               DataProvider statusProvider,
                               DataProvider trailerProvider,
                               DataProvider tuneDataProvider) {
            this.m_infoContainer = infoContainer;
            if (null == infoContainer) {
                // A null container is replaced by an empty one so that later lookups need no null
                // checks.
                this.m_infoContainer = new AcquisitionInfoContainer(null, null);
            }
            if (null != statusProvider && this.m_infoContainer.StatusBunch.Size == statusProvider.Size) {
                this.m_statusProvider = statusProvider;
            }
            if (null != trailerProvider && this.m_infoContainer.TrailerBunch.Size == trailerProvider.Size) {
                this.m_trailerProvider = trailerProvider;
            }
            if (null != tuneDataProvider && this.m_infoContainer.TuneDataBunch.Size == tuneDataProvider.Size) {
                this.m_tuneDataProvider = tuneDataProvider;
            }
        }

        /// <summary>
        /// Maps a source to its bunch and provider. Trailer, tune data and status need a provider.
        /// Constant values need only the bunch and are read with a null provider.
        /// </summary>
        private bool ResolveSource(MsScanInformationSource source, out Bunch bunch, out object provider) {
            bunch = null;
            provider = null;
            switch (source) {
                case (MsScanInformationSource.Trailer): {
                        bunch = m_infoContainer.TrailerBunch;
                        provider = m_trailerProvider;
                        return null != provider;
                    }
                case (MsScanInformationSource.TuneData): {
                        bunch = m_infoContainer.TuneDataBunch;
                        provider = m_tuneDataProvider;
                        return null != provider;
                    }
                case (MsScanInformationSource.Status): {
                        bunch = m_infoContainer.StatusBunch;
                        provider = m_statusProvider;
                        return null != provider;
                    }
                case (MsScanInformationSource.Constant): {
                        bunch = m_infoContainer.ConstantBunch;
                        return null != bunch;
                    }
                default: {
                        return false;
                    }
            }
        }

        private bool TryGetValue(string name, out string value, MsScanInformationSource source) {
            Bunch bunch;
            object provider;
            if (!ResolveSource(source, out bunch, out provider)) {
                value = null;
                return false;
            }
            return bunch.TryGetValue(name, provider, out value);
        }

        private bool TryGetRawValue(string name, out object value, MsScanInformationSource source) {
            Bunch bunch;
            object provider;
            if (!ResolveSource(source, out bunch, out provider)) {
                value = null;
                return false;
            }
            return bunch.TryGetRawValue(name, provider, out value);
        }

        #region IInfoContainer implementation

        /// <summary>
        /// Lists every key in the name-to-source map, including names whose source has no provider
        /// and so would fail to resolve.
        /// </summary>
        public IEnumerable<string> Names {
            get {
                return m_infoContainer.Bunches.Keys;
            }
        }

        public bool TryGetValue(string name, out string value) {
            MsScanInformationSource source;
            if (!m_infoContainer.Bunches.TryGetValue(name, out source)) {
                value = null;
                return false;
            }
            return TryGetValue(name, out value, source);
        }

        public bool TryGetRawValue(string name, out Object value) {
            MsScanInformationSource source;
            if (!m_infoContainer.Bunches.TryGetValue(name, out source)) {
                value = null;
                return false;
            }
            return TryGetRawValue(name, out value, source);
        }

        /// <summary>
        /// When source is None, the source is looked up by name and written back through the ref
        /// parameter. Any other source is used as given, without checking the name map.
        /// </summary>
        public bool TryGetValue(string name, out string value, ref MsScanInformationSource source) {
            if (MsScanInformationSource.None==source && !m_infoContainer.Bunches.TryGetValue(name, out source)) {
                value = null;
                return false;
            }
            return TryGetValue(name, out value, source);
        }

        public bool TryGetRawValue(string name, out Object value, ref MsScanInformationSource source) {
            if (MsScanInformationSource.None == source && !m_infoContainer.Bunches.TryGetValue(name, out source)) {
                value = null;
                return false;
            }
            return TryGetRawValue(name, out value, source);
        }
        #endregion
    }
    #endregion

}
