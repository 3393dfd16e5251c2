/*
 * Builds parameter objects for sessions of the concrete Session type. Each parameter wraps a value
 * cache bound to the session and the parameter's descriptor. Basic parameters also receive the
 * parameter document, while logic-manager and structure parameters receive only its write
 * scheduler. Event-status parameters are built directly on the session. IsCompatibleWithSession
 * lets callers check that a session is a Session before using these factory methods.
 */
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.CanOpen
{
    class ParameterBuilder : IParameterBuilder
    {
        public IBasicParameter Parameter(ParameterDescriptor descriptor, ISession session, IParameterDocument paramDocument)
        {
            // The cast throws InvalidCastException for any ISession that is not a Session.
            return new BasicParameter(new BasicParameterValueCache((Session) session, descriptor), descriptor, paramDocument);
        }

        public IArrayParameter ArrayParameter(ParameterDescriptor descriptor, ISession session, IParameterDocument paramDocument)
        {
            throw new System.Exception("The method or operation is not implemented.");
        }

        public IEventStatusParameter EventStatusParameter(EventStatusDescriptor descriptor, ISession session)
        {
            return new EventStatusParameter((Session) session, descriptor);
        }

        public ILogicManagerParameter LogicManagerParameter(LogicManagerDescriptor descriptor, ISession session, IParameterDocument paramDocument)
        {
            return new LogicManagerParameter(new LogicManagerParameterValueCache((Session) session, descriptor), descriptor, paramDocument.ParameterWriteScheduler);
        }

        public StructureParameter StructureParameter(StructureParameterDescriptor descriptor, ISession session, IParameterDocument paramDocument)
        {
            return new StructureParameter(new StructureParameterValueCache((Session) session, descriptor), descriptor, paramDocument.ParameterWriteScheduler);
        }

        public bool IsCompatibleWithSession(ISession session)
        {
            return session is Session;
        }
    }
}
