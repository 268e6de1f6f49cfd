/*
 * Wraps one TRSEVENT XML element from TrsFile.Instance.Doc and exposes its string attributes as
 * typed properties. Each property keeps a cached value and an "initialized" flag, so an attribute
 * is parsed from the element at most once and setters write to the element and the cache together.
 * The first constructor builds a fresh element and fills it through the setters, while the second
 * wraps an element read back and parses attributes only when first asked. CheckDoc moves a foreign
 * element into the shared document before it is added there, and Append hands the event to
 * TrsFile.
 */
namespace Cyravo.Ngv.States
{
	using System;
	using System.Diagnostics;

	using System.Globalization;
	using System.Xml;
	
	using Cyravo.Ngv.Traqueur;

	// ****************************************
	/// <summary>
	///	Evènements pour rejouabilité
	/// </summary>
	// ****************************************
	public class TrsEvent
	{
		// *****************************
		/// <summary>
		/// Constructeur de création.
		/// </summary>
		/// <param name="date">Date événement courant</param>
		// *****************************
		public TrsEvent( DateTime date )
		{
			// The element is created by the shared document, so it already belongs to it and
			// CheckDoc has nothing to import for events built here.
			m_Event = TrsFile.Instance.Doc.CreateElement( "TRSEVENT" );

			// Every attribute is written empty first so the element always carries the full set,
			// even when a setter below skips writing because the value equals the field's current
			// cached default.
			m_Event.SetAttribute( "Time", "" );
			m_Event.SetAttribute( "Seq", "" );
			m_Event.SetAttribute( "PrevContext", "" );
			m_Event.SetAttribute( "Context", "" );
			m_Event.SetAttribute( "PrevPhase", "" );
			m_Event.SetAttribute( "Phase", "" );
			m_Event.SetAttribute( "Code", "" );
			m_Event.SetAttribute( "Comment", "" );
			m_Event.SetAttribute( "PrevState", "" );
			m_Event.SetAttribute( "State", "" );

			// If date equals DateTime.MinValue, the setter sees no change and "Time" stays empty,
			// but the flag is set so the getter returns MinValue without parsing.
			TimeStamp = date;

			Context			= ETrsContext.Unknown;
			Phase			= ETrsPhase.Unknown;
			State			= ETrsState.Unknown;

			PreviousContext	= ETrsContext.Unknown;
			PreviousPhase	= ETrsPhase.Unknown;
			PreviousState	= ETrsState.Unknown;
		}

		// *****************************
		/// <summary>
		/// Constructeur extraction pour relecture
		/// </summary>
		/// <param name="trsEvElem">Noeud XML événement</param>
		// *****************************
		public TrsEvent( XmlElement trsEvElem  )
		{
			// Nothing is parsed here: each getter reads its attribute lazily on first access.
			m_Event = trsEvElem;
		}

		// *****************************
		/// <summary>
		/// Rajout en fin du document trs.xml.
		/// </summary>
		// *****************************
		public void Append()
		{
			TrsFile.Instance.Append( this );
		}

		// *****************************
		/// <summary>
		/// Vérifie que l'événement appartient à TrsFile.Doc.
		/// </summary>
		// *****************************
		internal void CheckDoc()
		{
			try
			{
				// ImportNode with deep=true makes a copy owned by Doc, and m_Event is replaced by
				// it, so later setters and the Event property act on the copy, not the caller's
				// element.
				if ( m_Event.OwnerDocument != TrsFile.Instance.Doc )
					m_Event = TrsFile.Instance.Doc.ImportNode( m_Event, true ) as XmlElement;
			}
			catch ( Exception ex )
			{
				// Failures are only traced at verbose level and swallowed, leaving m_Event
				// unchanged.
				string msg = string.Format( "<NgvStates/>: TrsEvent.CheckDoc: {0}", ex.ToString() );

				Trace.WriteLineIf( m_Traqueur.TraceVerbose, new Stamp( msg ) );
			}
		}

		// *****************************
		/// <summary>
		/// Date et heure système.
		/// </summary>
		// *****************************
		public System.DateTime TimeStamp
		{
			get
			{
				if ( !m_TimeStampInitialized )
				{
					try
					{
						string timeStrValue = m_Event.GetAttribute( "Time" );

						// RoundtripKind matches the "o" format written by the setter, so the
						// DateTimeKind survives a write and re-read.
						m_TimeStamp = System.DateTime.Parse( timeStrValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind );
					
						m_TimeStampInitialized = true;
					}
					catch ( Exception ex )
					{
						string msg = string.Format( "<NgvStates/>: Cannot get TimeStamp: {0} / {1}", ex.GetType(), ex.Message );

						Trace.WriteLineIf( m_Traqueur.TraceWarning, new Stamp( msg ) );

						// The flag stays false on failure, so each later get retries the parse and
						// throws again.
						throw;
					}
				}

				return m_TimeStamp;
			}

			set
			{
				// After a set the getter returns the cached value and never reparses the
				// attribute.
				if ( value != m_TimeStamp )
				{
					m_Event.SetAttribute( "Time", value.ToString( "o", CultureInfo.InvariantCulture ) );
					m_TimeStamp = value;
				}

				m_TimeStampInitialized = true;
			}
		}

		// *****************************
		/// <summary>
		/// Numéro de séquence.
		/// </summary>
		// *****************************
		public int SequenceNumber
		{
			get
			{
				if ( !m_SequenceNumberInitialized )
				{
					// On failure TryParse sets m_SequenceNumber to 0 and the flag stays false, so
					// an empty or bad "Seq" returns 0, not -1, and is retried on every get.
					if ( int.TryParse( m_Event.GetAttribute( "Seq" ), out m_SequenceNumber ) )
					{
						m_SequenceNumberInitialized = true;
					}
				}

				return m_SequenceNumber;
			}

			set
			{
				// Because the cache starts at -1, assigning -1 never writes "Seq".
				if ( value != m_SequenceNumber )
				{
					m_Event.SetAttribute( "Seq", value.ToString() );
					m_SequenceNumber = value;
				}

				m_SequenceNumberInitialized = true;
			}
		}

		// *****************************
		/// <summary>
		/// Contexte présent.
		/// </summary>
		// *****************************
		public ETrsContext Context
		{
			get
			{
				if ( !m_ContextInitialized )
				{
					try
					{
						// An empty or unknown name makes Enum.Parse throw; the catch keeps
						// m_Context at its previous value and the flag is still set, so the
						// warning is traced once and never retried.
						m_Context = (ETrsContext) Enum.Parse( typeof( ETrsContext ),  m_Event.GetAttribute( "Context" ) );
					}
					catch
					{
						string msg = string.Format( "<NgvStates/>: {0}: Unknown TrsContext", m_Event.GetAttribute( "Context" ) );

						Trace.WriteLineIf( m_Traqueur.TraceWarning, new Stamp( msg ) );
					}

					m_ContextInitialized = true;
				}

				return m_Context;
			}

			set
			{
				if ( value != m_Context )
				{
					m_Event.SetAttribute( "Context", Enum.GetName( typeof( ETrsContext ), value ) );
					m_Context = value;
				}

				m_ContextInitialized = true;
			}
		}

		// *****************************
		/// <summary>
		/// Phase présente.
		/// </summary>
		// *****************************
		public ETrsPhase Phase
		{
			get
			{
				if ( !m_PhaseInitialized )
				{
					try
					{
						// Same scheme as Context: on a bad "Phase" the cached value is kept and
						// the failure is not retried.
						m_Phase = (ETrsPhase) Enum.Parse( typeof( ETrsPhase ),  m_Event.GetAttribute( "Phase" ) );
					}
					catch
					{
						string msg = string.Format( "<NgvStates/>: {0}: Unknown TrsPhase", m_Event.GetAttribute( "Phase" ) );

						Trace.WriteLineIf( m_Traqueur.TraceWarning, new Stamp( msg ) );
					}

					m_PhaseInitialized = true;
				}

				return m_Phase;
			}

			set
			{
				if ( m_Phase != value )
				{
					m_Event.SetAttribute( "Phase", Enum.GetName( typeof( ETrsPhase ), value ) );
					m_Phase = value;
				}

				m_PhaseInitialized = true;
			}
		}

		// *****************************
		/// <summary>
		/// Etat présent.
		/// </summary>
		// *****************************
		public ETrsState State
		{
			get
			{
				if ( !m_StateInitialized )
				{
					try
					{
						// Unlike Context and Phase, a bad "State" is traced only at verbose level.
						m_State = (ETrsState) Enum.Parse( typeof( ETrsState ),  m_Event.GetAttribute( "State" ) );
					}
					catch
					{
						string msg = string.Format( "<NgvStates/>: Unknown TrsState: {0}", m_Event.GetAttribute( "State" ) );

						Trace.WriteLineIf( m_Traqueur.TraceVerbose, new Stamp( msg ) );
					}

					m_StateInitialized = true;
				}

				return m_State;
			}

			set
			{
				if ( m_State != value )
				{
					m_Event.SetAttribute( "State", Enum.GetName( typeof( ETrsState ), value ) );
					m_State = value;
				}

				m_StateInitialized = true;
			}
		}

		// *****************************
		/// <summary>
		/// Code que passe la phase ou l'état actuel.
		/// </summary>
		// *****************************
		public string Code
		{
			get
			{
				if ( !m_CodeInitialised )
				{
					// XmlElement.GetAttribute returns an empty string for a missing attribute, so
					// this yields "" rather than null on elements lacking "Code".
					m_Code = m_Event.GetAttribute( "Code" );
					m_CodeInitialised = true;
				}

				return m_Code;
			}

			set
			{
				if ( m_Code != value )
				{
					m_Event.SetAttribute( "Code", value );
					m_Code = value;
				}

				m_CodeInitialised = true;
			}
		}

		// *****************************
		/// <summary>
		/// Commentaire associé.
		/// </summary>
		// *****************************
		public string Comment
		{
			get
			{
				if ( !m_CommentInitialised )
				{
					m_Comment = m_Event.GetAttribute( "Comment" );
					m_CommentInitialised = true;
				}

				return m_Comment;
			}

			set
			{
				// Unlike the other setters, this always writes the attribute, even when the value
				// is unchanged.
				m_Event.SetAttribute( "Comment", value );
				m_Comment = value;
				m_CommentInitialised = true;
			}
		}

		// ********************
		/// <summary>
		/// Contexte préalable.
		/// </summary>
		// ********************
		public ETrsContext PreviousContext
		{
			get
			{
				if ( !m_PreviousContextInitialized )
				{
					try
					{
						// Parses the previous context like Context; a failure keeps the cached
						// value and is traced once.
						m_PreviousContext = (ETrsContext) Enum.Parse( typeof( ETrsContext ),  m_Event.GetAttribute( "PrevContext" ) );
					}
					catch
					{
						string msg = string.Format( "<NgvStates/>: {0}: Unknown TrsContext", m_Event.GetAttribute( "PrevContext" ) );

						Trace.WriteLineIf( m_Traqueur.TraceWarning, new Stamp( msg ) );
					}

					m_PreviousContextInitialized = true;
				}

				return m_PreviousContext;
			}

			set
			{
				if ( value != m_PreviousContext )
				{
					m_Event.SetAttribute( "PrevContext", Enum.GetName( typeof( ETrsContext ), value ) );
					m_PreviousContext = value;
				}

				m_PreviousContextInitialized = true;
			}
		}

		// *****************************
		/// <summary>
		/// Phase préalable.
		/// </summary>
		// *****************************
		public ETrsPhase PreviousPhase
		{
			get
			{
				if ( !m_PreviousPhaseInitialized )
				{
					try
					{
						// Same lazy parse as Phase, applied to "PrevPhase".
						m_PreviousPhase = (ETrsPhase) Enum.Parse( typeof( ETrsPhase ),  m_Event.GetAttribute( "PrevPhase" ) );
					}
					catch
					{
						string msg = string.Format( "<NgvStates/>: {0}: Unknown TrsPhase", m_Event.GetAttribute( "PrevPhase" ) );

						Trace.WriteLineIf( m_Traqueur.TraceWarning, new Stamp( msg ) );
					}

					m_PreviousPhaseInitialized = true;
				}

				return m_PreviousPhase;
			}

			set
			{
				if ( m_PreviousPhase != value )
				{
					m_Event.SetAttribute( "PrevPhase", Enum.GetName( typeof( ETrsPhase ), value ) );
					m_PreviousPhase = value;
				}

				m_PreviousPhaseInitialized = true;
			}
		}

		// *****************************
		/// <summary>
		/// Etat préalable.
		/// </summary>
		// *****************************
		public ETrsState PreviousState
		{
			get
			{
				if ( !m_PreviousStateInitialized )
				{
					try
					{
						// Same lazy parse as State, including the verbose-level trace on failure.
						m_PreviousState = (ETrsState) Enum.Parse( typeof( ETrsState ),  m_Event.GetAttribute( "PrevState" ) );
					}
					catch
					{
						string msg = string.Format( "<NgvStates/>: Unknown TrsState: {0}", m_Event.GetAttribute( "PrevState" ) );

						Trace.WriteLineIf( m_Traqueur.TraceVerbose, new Stamp( msg ) );
					}

					m_PreviousStateInitialized = true;
				}

				return m_PreviousState;
			}

			set
			{
				if ( m_PreviousState != value )
				{
					m_Event.SetAttribute( "PrevState", Enum.GetName( typeof( ETrsState ), value ) );
					m_PreviousState = value;
				}

				m_PreviousStateInitialized = true;
			}
		}

		/// <summary>
		/// Gives code in the same assembly the wrapped element; after CheckDoc this is the imported
		/// copy.
		/// </summary>
		internal XmlElement Event
		{
			get{ return m_Event; }
		}

		/// <summary>
		/// Each cached field is paired with a flag: a getter reads the attribute only while its
		/// flag is false, and every setter sets it to true.
		/// </summary>
		private bool						m_TimeStampInitialized		= false;
		private DateTime					m_TimeStamp					= DateTime.MinValue;

		private bool						m_SequenceNumberInitialized	= false;
		/// <summary>
		/// The -1 start value is what the setter compares against; the getter can return it only if
		/// the flag was set without a successful parse, which the shown code never does.
		/// </summary>
		private int							m_SequenceNumber			= -1;

		private	bool						m_ContextInitialized		= false;
		/// <summary>
		/// The enum fields have no initializer, so a failed parse before any set leaves the enum's
		/// zero value.
		/// </summary>
		private ETrsContext					m_Context;

		private bool						m_PhaseInitialized			= false;
		private ETrsPhase					m_Phase;

		private bool						m_StateInitialized			= false;
		private ETrsState					m_State;

		private bool						m_CodeInitialised			= false;
		private string						m_Code;

		private bool						m_CommentInitialised		= false;
		private string						m_Comment;

		private bool						m_PreviousContextInitialized= false;
		private ETrsContext					m_PreviousContext;

		private bool						m_PreviousPhaseInitialized	= false;
		private ETrsPhase					m_PreviousPhase;

		private bool 						m_PreviousStateInitialized	= false;
		private ETrsState					m_PreviousState;

		private XmlElement					m_Event;

		/// <summary>
		/// Each instance looks up the "NgvStates" switch with Warning as the default level; it
		/// decides whether the warning and verbose traces above are written.
		/// </summary>
		private TraceSwitch					m_Traqueur					= TraqueSwitch.GetSwitch( "NgvStates", TraceLevel.Warning );
	}
}
