using System;
using System.Runtime.Serialization;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions
{
   /// <summary>
   /// <para>
   /// Represents the exception that is thrown during the generation of a proxy assembly.
   /// </para>
   /// </summary>
   public class ProxyGenerationException : DataStorageException
   {
      /// <summary>
      /// <para>
      /// Initializes instance of the ProxyGenerationException class using given error message and inner exception.
      /// </para>
      /// </summary>
      /// <param name="errMsg">Error message which describes ProxyGenerationException.</param>
      /// <param name="innerException">Exception which was thrown before ProxyGenerationException.</param>
      public ProxyGenerationException(String errMsg, Exception innerException)
         : base(errMsg, innerException)
      {
      }

      /// <summary>
      /// <para>
      /// Initializes instance of the ProxyGenerationException class using given error message.
      /// </para>
      /// </summary>
      /// <param name="errMsg">Error message which describes ProxyGenerationException.</param>
      public ProxyGenerationException(String errMsg)
         : this(errMsg, null)
      {
      }

      /// <summary>
      /// <para>
      /// Default constructor.
      /// </para>
      /// </summary>
      public ProxyGenerationException()
      {
      }

      /// <summary>
      /// Serialization constructor.
      /// </summary>
      /// <param name="info">The instance of the SerializationInfo.</param>
      /// <param name="context">The instance of the StreamingContext.</param>
      protected ProxyGenerationException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {
      }
  }
}
