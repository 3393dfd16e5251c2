using System;
using System.ComponentModel;
using System.Diagnostics;
using Obtanix.Can;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.CanOpen
{
   /// <summary>
   /// Provides the ability to create and manage behaviors
   /// associated with CanOpen Application Protocol sessions.
   /// </summary>
   public class ApplicationProtocolFactory : ICanApplicationProtocolFactory
   {
      //***********  INITIATION  *************
      
      public ApplicationProtocolFactory(ISynchronizeInvoke synchronizingObject)
      {
         _synchronizingObject = synchronizingObject;
      }

      public void Dispose()
      {
         // Set before clearing the callbacks so heartbeat handlers already queued through
         // BeginInvoke return without creating a session.
         _isDisposed = true;
         AbortBuildingSessions();
      }

      //***********  CONFIGURATION  ************
      
      public void BuildSessions(ICanChannel channel, IProtocolProperties protocolProperties,
         bool interfaceDescriptionRequired, Action<Exception> connectFailed, Action<ISession> sessionCreated, 
         ContainsSessionDelegate containsSession)
      {
         _canChannel = channel;
         _protocolProperties = (CanOpenProtocolProperties)protocolProperties;
         _interfaceDescriptionRequired = interfaceDescriptionRequired;
         _connectFailed = connectFailed;
         _sessionCreated = sessionCreated;
         _containsSession = containsSession;
         // Sessions come only from heartbeats received after this subscription.
         _canChannel.MessageReceived += MessageReceived;
      }

      public void AbortBuildingSessions()
      {
         if (_canChannel != null)
         {
            // Clearing the channel also makes any heartbeat handler still queued return without
            // creating a session.
            _canChannel.MessageReceived -= MessageReceived;
            _canChannel = null;
         }
         _connectFailed = null;
         _sessionCreated = null;
         _containsSession = null;
      }

      public IParameterBuilder ParameterBuilder
      {
         get { return _parameterBuilder; }
      }

      public bool IsCompatible(IProtocolProperties protocolProperties)
      {
         return (protocolProperties is CanOpenProtocolProperties);
      }

      public ISecurity CreateSecurity(ISession session)
      {
         // implementing this class for now, but DA shouldn't have responsibility. 
         if (!(session.SidDocument.SupportsSecurity) ||
             session.SidDocument.SecurityDescriptor.ServlinkAuthenticationType != SecurityDescriptor.ServlinkAuthenticationTypes.SecurityLevel)
         {
            return null;
         }
         return new DASecurity(session, _synchronizingObject);
      }

      public IDisposable CreateSaveValuesOperation(IParameterDocument paramDocument, uint[] groupIds,
         SaveFinishedDelegate saveFinishedDelegate, SaveFailedDelegate saveFailedDelegate, ISession session,
         ISynchronizeInvoke synchronizeObject)
      {
         return NullSaveValuesOperation.CreateSaveValuesOperation(paramDocument, groupIds, saveFinishedDelegate, saveFailedDelegate, session, synchronizeObject);
      }

      /// <summary>
      /// Creates IUpdateGroup with priority set by caller.  
      /// Used to group parameters for ILists.
      /// </summary>
      /// <param name="priority"> Priority determines the update order on polled sessions,
      /// and what values have priority over others.  A lower number is a higher priority.</param>
      /// <returns>A new IUpdateGroup.</returns>
      public IUpdateGroup CreateUpdateGroup(ISession session, int priority)
      {
         return new UpdateGroup(session, priority);
      }

      /// <summary>
      /// Mask 0xF80 compares only the top four bits of the 11-bit identifier, so 0x700 with this
      /// mask passes 0x700 through 0x77F, and likewise for the 0x600 and 0x580 blocks.
      /// </summary>
      public void ConfigureMessageFilter(ICanChannel canChannel)
      {
         // Listen for Heartbeat/NMT error control messages
         canChannel.ReceiveFilterAllow(0x700, 0xF80, false);

         // Listen for NMT Service Commands
         canChannel.ReceiveFilterAllow(0x600, 0xF80, false);

         // SDO response messages
         //
         // Accept the whole SDO reply block rather than filtering
         // just on the remote node's reply ID. This is because the request 
         // ID sent later may be different and when we try to modify the
         // filter data, some CAN adapters blow away any previously-accepted
         // messages. By accepting all messages in the CanOpen SDO reply block,
         // we only need to configure our filter once.
         canChannel.ReceiveFilterAllow(0x580, 0xF80, false);
      }

      /// <summary>
      /// Handles ICanChannel events subscribed in BuildSessions.
      /// </summary>
      private void MessageReceived(ICanChannel channel, ReceivedFrameInfo canFrameInfo)
      {
         ReceiveHeartbeat(canFrameInfo);
      }

      /// <summary>
      /// Handles received heartbeat messages
      /// </summary>
      private void ReceiveHeartbeat(ReceivedFrameInfo canFrameInfo)
      {
         // Heartbeat identifiers are 0x700 plus the node id, so node ids 1 to 127 give 0x701 to
         // 0x77F.
         if (canFrameInfo.Identifier.Value < 0x701 ||
               canFrameInfo.Identifier.Value > 0x77F)
         {
            return; // not heartbeat message
         }
                       
         // Empty frames and state bytes that are not NodeStatus values are dropped here, so the
         // cast below always yields a defined value.
         if (canFrameInfo.Data.Length < 1 || !Enum.IsDefined(typeof(NodeStatus), canFrameInfo.Data[0]))
         {
            Trace.WriteLine("Ignoring malformed Heartbeat/NMT error control message");
            return;
         }

         // Example: identifier 0x705 gives 0x705 - 0x701 + 1 = 5.
         uint remoteNodeId = canFrameInfo.Identifier.Value - 0x701 + 1;
         HeartbeatReceived(remoteNodeId, (NodeStatus)canFrameInfo.Data[0]);
      }

      private void HeartbeatReceived(uint nodeId, NodeStatus status)
      {
         // Session creation runs on the synchronizing object's thread. The dispose and channel
         // checks are done there, so a heartbeat that arrives before Dispose or
         // AbortBuildingSessions but is handled after it is ignored.
         _synchronizingObject.BeginInvoke(
            new Action(delegate
            {
               // Only Operational nodes get a session. The decimal node id string is the key for
               // the duplicate check, so repeated heartbeats from one node do not add sessions.
               if (_isDisposed || _canChannel == null ||
                   status != NodeStatus.Operational || _containsSession(nodeId.ToString()))
               {
                  return;
               }
               _sessionCreated(new Session(nodeId, _canChannel, _interfaceDescriptionRequired, _synchronizingObject, _protocolProperties.Timeout));
            }), null);
      }

      /// <summary>
      /// Heartbeat node status
      /// </summary>
      private enum NodeStatus : byte
      {
         Bootup = 0x00,
         Stopped = 0x04,
         Operational = 0x05,
         PreOperational = 0x7F,
      }

      public override string ToString()
      {
         return (_protocolProperties != null ? _protocolProperties.ToString() : base.ToString());
      }

      private readonly ParameterBuilder _parameterBuilder = new ParameterBuilder();
      private ICanChannel _canChannel;
      private readonly ISynchronizeInvoke _synchronizingObject;
      private bool _interfaceDescriptionRequired;
      private Action<Exception> _connectFailed;
      private Action<ISession> _sessionCreated;
      private ContainsSessionDelegate _containsSession;
      private bool _isDisposed;
      private CanOpenProtocolProperties _protocolProperties;
   }
}
