/*
 * Pairs a fixed set of negative PredefinedTypeToken values with the framework types for bool,
 * byte, char, short, int, long, float, double, string and object, and translates in either
 * direction. For example, ResolveType(typeof(Int32)) gives PredefinedTypeToken.Int, and
 * ResolveToken(PredefinedTypeToken.String) gives typeof(String). A type outside these ten makes
 * ResolveType throw KeyNotFoundException, so IsDefined is the check for it.
 */
using System;
using TELMELIN.CloudTaskParallelism.Common.Util.DataStructures;

namespace TELMELIN.CloudTaskParallelism.Common.Util.Definitions
{
    /// <summary>
    /// A set of predefined types that are resolved by a defined set of
    /// negative tokens.
    /// </summary>
    public class PredefinedTypes
    {
        private BijectiveMap<PredefinedTypeToken, Type> _tokenToType = new BijectiveMap<PredefinedTypeToken, Type>();

        public PredefinedTypes()
        {
            _Register( PredefinedTypeToken.Bool, typeof(Boolean) ); 
            _Register( PredefinedTypeToken.Byte, typeof(Byte) ); 
            _Register( PredefinedTypeToken.Char, typeof(Char) ); 
            _Register( PredefinedTypeToken.Short, typeof(Int16) ); 
            _Register( PredefinedTypeToken.Int, typeof(Int32) ); 
            _Register( PredefinedTypeToken.Long, typeof(Int64) ); 
            _Register( PredefinedTypeToken.Float, typeof(Single) ); 
            _Register( PredefinedTypeToken.Double, typeof(Double) ); 
            _Register( PredefinedTypeToken.String, typeof(String) ); 
            _Register( PredefinedTypeToken.Object, typeof(Object) );
        }

        private void _Register( PredefinedTypeToken token, Type type )
        {
            // A token value of zero or more throws during construction, the same rule
            // PredefinedMethods applies.
            if ( (int)token >= 0 )
            {
                throw new Exception( "Predefined code must be negative" );
            }

            _tokenToType.Add( token, type );
        }

        public Boolean IsDefined( Type type )
        {
            return _tokenToType.ContainsRight( type );
        }

        public PredefinedTypeToken ResolveType( Type type )
        {
            return _tokenToType.GetLeft(type);
        }

        public Type ResolveToken( PredefinedTypeToken token )
        {
            return _tokenToType.GetRight(token);
        }
    }
}
