/*
 * Wraps one key, fixed at construction, by which SyntaxNodeList finds nodes and rejects
 * duplicates.
 */
namespace TELMELIN.CloudTaskParallelism.Common.Util.DataStructures
{
    public class SyntaxNode<TKey>
    {
        private TKey _key;

        public SyntaxNode( TKey key )
        {
            _key = key;
        }

        public TKey Key
        {
            get { return _key; }
        }
    }
}
