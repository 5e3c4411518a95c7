// Stand-in for the intrusion setup structure of the Quixant vendor .NET wrapper (InvokeLibQxt).
// Qxi200 sets a type for each of the eight intrusion sensors and hands it to
// qxt_int_defineintrusions.
namespace InvokeLibQxt
{
    /// <summary>
    /// One type per intrusion sensor, 0 to 7 (Qxi200 sets 2 for all of them).
    /// </summary>
    public struct sIntrusionSetup
    {
        public int itrusion0_type;
        public int itrusion1_type;
        public int itrusion2_type;
        public int itrusion3_type;
        public int itrusion4_type;
        public int itrusion5_type;
        public int itrusion6_type;
        public int itrusion7_type;
    }
}
