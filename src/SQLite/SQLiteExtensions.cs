/*
 * Adds extension methods to SQLite connections, transactions and commands that run the operation
 * through ExecuteRetry. ExecuteRetry repeats the call while SQLite reports Busy, pausing between
 * attempts, and passes every other error up. Each wrapper binds the target method to a matching
 * delegate type and casts the boxed result back.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Threading;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.SQLite
{
   /// <summary>
   /// Provides helper methods to wrap SQLite Commands with the ability to retry multiple times a management task
   /// that may lead to locking issue and deadlock situations.
   /// </summary>
   public static class SQLiteExtensions
   {
      /// <summary>
      /// One delegate type per method signature lets ExecuteRetry invoke any of these operations
      /// through a single MulticastDelegate parameter.
      /// </summary>
      public delegate SQLiteTransaction delSQLiteTransaction();
      public delegate void delVoid();
      public delegate int delInt();
      public delegate SQLiteDataReader delSQLiteDataReader();
      public delegate SQLiteDataReader delSQLiteDataReaderS<S>(S s);

      public static SQLiteTransaction BeginTransactionWithRetry(this SQLiteConnection connection)
      {
         delSQLiteTransaction deleg = new delSQLiteTransaction(connection.BeginTransaction);
         return (SQLiteTransaction)ExecuteRetry(deleg);
      }

      public static void CommitWithRetry(this SQLiteTransaction transaction)
      {
         delVoid deleg = new delVoid(transaction.Commit);
         ExecuteRetry(deleg);
      }

      public static void RollbackWithRetry(this SQLiteTransaction transaction)
      {
         delVoid deleg = new delVoid(transaction.Rollback);
         ExecuteRetry(deleg);
      }

      public static int ExecuteNonQueryWithRetry(this SQLiteCommand command)
      {
         delInt deleg = new delInt(command.ExecuteNonQuery);
         return (int)ExecuteRetry(deleg);
      }

      public static SQLiteDataReader ExecuteReaderWithRetry(this SQLiteCommand command)
      {
         delSQLiteDataReader deleg = new delSQLiteDataReader(command.ExecuteReader);
         return (SQLiteDataReader)ExecuteRetry(deleg);
      }

      public static SQLiteDataReader ExecuteReaderWithRetry(this SQLiteCommand command, CommandBehavior behavior)
      {
         delSQLiteDataReaderS<CommandBehavior> deleg = new delSQLiteDataReaderS<CommandBehavior>(command.ExecuteReader);
         // The CommandBehavior value travels through the params array and is passed to
         // ExecuteReader on each attempt.
         return (SQLiteDataReader)ExecuteRetry(deleg, behavior);
      }

      /// <summary>
      /// Returns the operation's result boxed as Object, or null for void operations. Busy errors
      /// are retried with a 200 ms pause; any other error is thrown at once.
      /// </summary>
      private static Object ExecuteRetry(MulticastDelegate operationDelegate, params Object[] argList)
      {
         int maxRetries = 50;
         int numRetries = 0;
         Object retVal = null;

         while (true)
         {
            try
            {
               retVal = operationDelegate.DynamicInvoke(argList);
            }
            catch (Exception ex)
            {
               // DynamicInvoke wraps the exception thrown by the target in a
               // TargetInvocationException, so the real SQLite error is the inner exception.
               if (ex.InnerException != null)
               {
                  Exception sqliteEx = ex.InnerException;
                  if (sqliteEx is SQLiteException)
                  {
                     SQLiteException sqliteE = sqliteEx as SQLiteException;
                     if (sqliteE.ResultCode == SQLiteErrorCode.Busy)
                     {
                        // The count is checked before it is incremented. Busy failures 1 through
                        // 51 are retried, and the 52nd Busy failure is thrown, so there are at
                        // most 52 attempts.
                        if (numRetries++ > maxRetries)
                        {
                           throw sqliteEx;
                        }
                        else
                        {
                           LogUtils.LogMessage("SQLite: Cannot acquire lock. Thread " + Thread.CurrentThread.Name + " busy. Retry:" + numRetries);
                           System.Threading.Thread.Sleep(200);
                        }
                     }
                     else
                     {
                        throw sqliteEx;
                     }
                  }
                  else
                  {
                     throw sqliteEx;
                  }
               }
               else
               {
                  // An exception with no inner exception did not come from inside the operation,
                  // so it is rethrown unchanged.
                  throw;
               }
               continue;
            }
            break;
         }
         return retVal;
      }
   }
}
