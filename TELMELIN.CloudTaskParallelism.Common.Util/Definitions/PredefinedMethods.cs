/*
 * Each instance builds a two-way map, by reflection in its constructor, between a fixed set of
 * negative PredefinedMethodToken values and the framework methods and constructor they stand for.
 * IsDefined asks whether a method is in the map. ResolveMethod and ResolveToken translate in
 * either direction and throw KeyNotFoundException for an entry that isn't registered, so a method
 * that may be unknown needs IsDefined first.
 */
using System;
using TELMELIN.CloudTaskParallelism.Common.Util.DataStructures;
using System.Reflection;

namespace TELMELIN.CloudTaskParallelism.Common.Util.Definitions
{
    /// <summary>
    /// A predefined set of well-known methods in the BCL.
    /// </summary>
    public class PredefinedMethods
    {
        /// <summary>
        /// BijectiveMap rejects a second registration of the same token or the same method, so a
        /// duplicate in the constructor throws.
        /// </summary>
        BijectiveMap<PredefinedMethodToken, MethodBase> _tokenToMethod = new BijectiveMap<PredefinedMethodToken, MethodBase>();

        public PredefinedMethods()
        {
            _Register( PredefinedMethodToken.ConsoleWriteLineString, typeof(Console).GetMethod("WriteLine", new Type[] { typeof(String) }) );
            _Register( PredefinedMethodToken.ConsoleWriteLineInt, typeof(Console).GetMethod("WriteLine", new Type[] { typeof(int) }) );
            // Properties and operators are looked up by their accessor names, get_Length,
            // op_Equality and so on, which are the methods behind s.Length and s == t.
            _Register( PredefinedMethodToken.StringLength, typeof(String).GetMethod( "get_Length", new Type[0] ) );
            _Register( PredefinedMethodToken.StringOpEquality, typeof(String).GetMethod( "op_Equality", new Type[] { typeof(String), typeof(String) } ) );
            _Register( PredefinedMethodToken.StringOpInequality, typeof(String).GetMethod( "op_Inequality", new Type[] { typeof(String), typeof(String) } ) );
            _Register( PredefinedMethodToken.StringGetChars, typeof(String).GetMethod( "get_Chars", new Type[] { typeof(int) } ) );
            _Register( PredefinedMethodToken.ObjectDefaultConstructor, typeof(Object).GetConstructor( new Type[0] ) );
            _Register( PredefinedMethodToken.MathSqrtInt, typeof(Math).GetMethod( "Sqrt", new Type[] { typeof(int) } ) ); 
        }

        private void _Register( PredefinedMethodToken token, MethodBase method )
        {
            // Tokens of zero or above are rejected, so every registered token is negative; an enum
            // value that breaks this makes the constructor throw.
            if ( (int)token >= 0 )
            {
                throw new Exception( "Predefined code must be negative" );
            }

            _tokenToMethod.Add( token, method );
        }

        public Boolean IsDefined( MethodBase methodBase )
        {
            return _tokenToMethod.ContainsRight( methodBase );
        }

        public PredefinedMethodToken ResolveMethod( MethodBase method )
        {
            return _tokenToMethod.GetLeft( method );
        }

        public MethodBase ResolveToken( PredefinedMethodToken token )
        {
            return _tokenToMethod.GetRight( token );
        }
    }
}
