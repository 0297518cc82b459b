/*
 * Lazily created singleton that gives other code one place to reach the shared MonoBehaviour, the
 * P2AWorker and EnvController components, GameMain's face mode, and the clearConfig flag that
 * batch generation sets.
 */
using UnityEngine;
using BraneRex;
using BraneRex.AB;

public class Global
{
	private Global() { }
	private static readonly object obj = new object();
	private static volatile Global _instance = null;
	private P2AWorker _p2aWorker;
	private EnvController _envController;

	public bool clearConfig { get; set; } = false;

	public MonoBehaviour mono { get { return CustomMono.Ins.mono; } }
	public FaceMode faceMode { get { return GameMain.Ins.faceMode; } }
	
	public static Global Ins
	{
		get
		{
			if (_instance == null)
			{
				lock (obj)
				{
					if (_instance == null)
					{
						_instance = new Global();
					}
				}
			}
			return _instance;
		}
	}

	public P2AWorker p2aWorker
	{
		get
		{
			// The component is looked up on the shared MonoBehaviour's object and cached; a null
			// cache triggers a new lookup.
			if (_p2aWorker == null)
			{
				_p2aWorker = mono.GetComponent<P2AWorker>();
			}
			return _p2aWorker;
		}
	}

	public EnvController envController
	{
		get
		{
			if (_envController == null)
			{
				_envController = GameMain.Ins.GetComponent<EnvController>();
			}
			return _envController;
		}
	}

}
