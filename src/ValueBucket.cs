/*
 * Public fields hold a label, an operator, two value strings and a count.
 */
namespace MEPFilterManager
{
    public class ValueBucket
    {
        public string Label;
        public string Operator;
        public string Value;
        public string ValueInternal;
        public int Count;
    }
}
