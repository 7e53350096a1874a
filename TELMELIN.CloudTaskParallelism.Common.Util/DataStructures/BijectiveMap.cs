using System;
using System.Collections;
using System.Collections.Generic;

namespace TELMELIN.CloudTaskParallelism.Common.Util.DataStructures
{
    /// <summary>
    /// Bijective map, i.e., a dictionary from left to right "keys"
    /// and from right to left ones.
    /// </summary>
    /// <typeparam name="TLeft">Type of left keys.</typeparam>
    /// <typeparam name="TRight">Type of right keys.</typeparam>
    public class BijectiveMap<TLeft, TRight>
    {
        /// <summary>
        /// Both dictionaries must always hold the same pairs in opposite directions; every change
        /// goes through Add or _Remove.
        /// </summary>
        private IDictionary<TLeft, TRight> _leftToRight = new Dictionary<TLeft, TRight>();
        private IDictionary<TRight, TLeft> _rightToLeft = new Dictionary<TRight, TLeft>();

        public BijectiveMap() { }

        /// <summary>
        /// Throws on duplicate values, since a value becomes a key in the reverse dictionary.
        /// </summary>
        public BijectiveMap( IDictionary<TLeft,TRight> map )
        {
            foreach ( var mapping in map )
            {
                this.Add( mapping.Key, mapping.Value );
            }
        }

        /// <summary>
        /// The right key is checked first, so a duplicate on either side throws before anything is
        /// added.
        /// </summary>
        public void Add( TLeft left, TRight right )
        {
            if ( _rightToLeft.ContainsKey( right ) )
            {
                throw new ArgumentException( "Right key already exists" );
            }
            _leftToRight.Add( left, right );
            _rightToLeft.Add( right, left );
        }

        public bool ContainsLeft( TLeft left )
        {
            return _leftToRight.ContainsKey( left );
        }

        public bool ContainsRight( TRight right )
        {
            return _rightToLeft.ContainsKey( right );
        }

        public TRight GetRight(TLeft left)
        {
            return _leftToRight[left];
        }

        public TLeft GetLeft( TRight right )
        {
            return _rightToLeft[right];
        }

        /// <summary>
        /// Looks up the partner first, so a missing key throws KeyNotFoundException and nothing is
        /// removed.
        /// </summary>
        public void RemoveLeft(TLeft left)
        {
            _Remove(left, GetRight(left));
        }

        public void RemoveRight(TRight right)
        {
            _Remove(GetLeft(right), right);
        }

        public ICollection<TLeft> LeftItems
        {
            get { return _leftToRight.Keys; }
        }

        public ICollection<TRight> RightItems
        {
            get { return _rightToLeft.Keys; }
        }

        private void _Remove(TLeft left, TRight right)
        {
            _leftToRight.Remove(left);
            _rightToLeft.Remove(right);
        }
    }
}
