/*
 * Keeps nodes in insertion order and looks them up by key as well as by position. Add is the only
 * member that puts nodes into the list, and it rejects a node whose key is already present, so
 * each key appears at most once. Find, Contains(TKey) and IndexOf(TKey) rely on that: each scans
 * the list and compares keys with Equals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TELMELIN.CloudTaskParallelism.Common.Util.DataStructures
{
    public class SyntaxNodeList<TNode, TKey> : IList<TNode> where TNode : SyntaxNode<TKey>
    {
        private IList<TNode> _list = new List<TNode>();

        public void Add( TNode node )
        {
            // Contains scans every node, so building a list of n nodes takes on the order of n²
            // key comparisons.
            if ( Contains( node.Key ) )
            {
                throw new Exception( "Multiple nodes with same key" );
            }

            _list.Add( node );
        }

        public TNode Find( TKey key )
        {
            // SingleOrDefault returns null when no key matches; a second match would throw, which
            // Add prevents.
            return _list
                .Where(x => x.Key.Equals( key ) )
                .SingleOrDefault();
        }

        public bool Contains( TKey key )
        {
            return Find( key ) != null;
        }

        /// <summary>
        /// A key that isn't present throws, unlike IndexOf(TNode), which returns -1 for a missing
        /// node.
        /// </summary>
        public int IndexOf( TKey key )
        {
            TNode node = Find( key );
            if ( node == null )
            {
                throw new Exception( "Node not present" );
            }

            return _list.IndexOf( node );
        }

        public IEnumerator<TNode> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        public int IndexOf(TNode item)
        {
            return _list.IndexOf( item );
        }

        public TNode this[int index]
        {
            get
            {
                return _list[index];
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Compares the nodes themselves with the list's equality, not their keys, so a different
        /// node object with an existing key isn't found.
        /// </summary>
        public bool Contains(TNode item)
        {
            return _list.Contains( item );
        }

        public int Count
        {
            get
            {
                return _list.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public void Insert(int index, TNode item)
        {
            throw new NotImplementedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotImplementedException();
        }

        public void Clear()
        {
            throw new NotImplementedException();
        }

        public void CopyTo(TNode[] array, int arrayIndex)
        {
            throw new NotImplementedException();
        }

        public bool Remove(TNode item)
        {
            throw new NotImplementedException();
        }
    }
}
