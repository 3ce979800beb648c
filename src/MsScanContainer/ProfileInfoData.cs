/*
 * Plain value bundle of five assembly-internal fields describing profile data, with no logic.
 */
using System;

namespace Brimerel.Prometheus.Access.MsScanContainer
{
  internal struct ProfileInfoData
  {
    internal Double Frequency;
    internal Double Stepping;
    internal Double B;
    internal Double C;
    internal Boolean SubSectionOffsetEnabled;
  }
}
