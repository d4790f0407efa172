// Stand-in for the host game's monsters: the director (which spawns them and sends them to investigate noises), a
// monster with its parts (health, navmesh walking, stun, investigate and chase states, body) that roams, investigates
// and chases the player, the kinds the mod tells apart with their own states, and the attack colliders that hurt
// the player.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds monsters on request and runs each one as a small state machine. EnemyDirector.Spawn
/// checks the kind and the state name before building anything, then assembles a body with health,
/// walking, stun and investigate parts, plus chase and an attack collider for every kind but the
/// gnome. Each frame Enemy.Update picks a goal from its state and sets the body's velocity along a
/// navmesh path toward it. HurtCollider damages the overlapping player at most once a second, and
/// EnemyHealth turns hard impacts into damage while the monster is stunned or under an override.
/// </summary>
public enum EnemyState
{
    None,
    Spawn,
    Despawn,
    Chase,
    ChaseBegin,
    ChaseSlow,
    Investigate,
    Stunned,
    Roam,
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    private void Awake() { instance = this; }

    /// <summary>A noise at the point: every monster within the radius comes to investigate it.</summary>
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly)
    {
        foreach (EnemyParent parent in enemiesSpawned)
            if (parent != null && parent.Enemy != null && Vector3.Distance(parent.Enemy.transform.position, position) <= radius)
                parent.Enemy.StateInvestigate.Set(position, pathfindOnly);
    }

    /// <summary>
    /// Host entry: a monster of a kind (plain, gnome, duck, tricycle, elsa, birthdayboy, hearthugger) at the point, in
    /// a state: that kind's own state name, looked up first (a chasing, attacking or angry one makes it chase), or else
    /// an EnemyState name. An unknown kind or state builds nothing.
    /// </summary>
    public EnemyParent Spawn(string kind, Vector3 at, string state = null)
    {
        // The kind and the state are checked before anything is built; the kind's own states are looked up first.
        System.Type kindType;
        switch (kind)
        {
            case "gnome": kindType = typeof(EnemyGnome); break;
            case "duck": kindType = typeof(EnemyDuck); break;
            case "tricycle": kindType = typeof(EnemyTricycle); break;
            case "elsa": kindType = typeof(EnemyElsa); break;
            case "birthdayboy": kindType = typeof(EnemyBirthdayBoy); break;
            case "hearthugger": kindType = typeof(EnemyHeartHugger); break;
            case "plain": kindType = null; break;
            default: throw new System.ArgumentException("unknown monster kind " + kind);
        }
        System.Reflection.FieldInfo kindStateField = kindType?.GetField("currentState");
        object kindState = null;
        EnemyState generic = EnemyState.Roam;
        if (!string.IsNullOrEmpty(state)
            && (kindStateField == null || !System.Enum.TryParse(kindStateField.FieldType, state, true, out kindState))
            && !System.Enum.TryParse(state, true, out generic))
            throw new System.ArgumentException($"no state {state} for a {kind}");

        var root = new GameObject("Enemy - " + kind);
        root.SetActive(false);
        root.transform.SetParent(transform, false);
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = kind == "birthdayboy" ? "Birthday Boy" : kind == "hearthugger" ? "Heart Hugger"
            : char.ToUpperInvariant(kind[0]) + kind.Substring(1);
        bool gnome = kind == "gnome";
        var go = new GameObject(parent.enemyName) { layer = LayerMask.NameToLayer("Enemy") };
        go.transform.SetParent(root.transform, false);
        go.transform.position = at + Vector3.up * (gnome ? 0.3f : 0.9f);
        go.AddComponent<BoxCollider>().size = gnome ? new Vector3(0.4f, 0.6f, 0.4f) : new Vector3(0.8f, 1.8f, 0.8f);
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = gnome ? 2f : 60f;
        var enemy = go.AddComponent<Enemy>();
        parent.Enemy = enemy;
        enemy.EnemyParent = parent;
        enemy.Rigidbody = go.AddComponent<EnemyRigidbody>();
        enemy.Rigidbody.rb = rb;
        enemy.Rigidbody.enemy = enemy;
        enemy.HasHealth = true;
        enemy.Health = go.AddComponent<EnemyHealth>();
        enemy.Health.health = gnome ? 20 : 200;
        enemy.HasStateStunned = true;
        enemy.StateStunned = go.AddComponent<EnemyStateStunned>();
        enemy.HasStateInvestigate = true;
        enemy.StateInvestigate = go.AddComponent<EnemyStateInvestigate>();
        enemy.HasStateChase = !gnome;
        enemy.StateChase = gnome ? null : go.AddComponent<EnemyStateChase>();
        if (enemy.StateChase != null) { enemy.StateChase.Speed = 4.5f; enemy.StateChase.Acceleration = 12f; }
        enemy.HasNavMeshAgent = true;
        enemy.NavMeshAgent = go.AddComponent<EnemyNavMeshAgent>();
        enemy.NavMeshAgent.DefaultSpeed = gnome ? 1.5f : 2f;
        var center = new GameObject("Center").transform;
        center.SetParent(go.transform, false);
        center.localPosition = gnome ? Vector3.zero : new Vector3(0f, 0.1f, 0f);
        enemy.CenterTransform = center;
        if (!gnome)
        {
            var hurt = HostGame.Box("Attack", go.transform, go.transform.position + go.transform.forward * 0.9f,
                new Vector3(1f, 1.6f, 1f), LayerMask.NameToLayer("Enemy"), trigger: true).AddComponent<HurtCollider>();
            hurt.playerLogic = true;
            hurt.playerDamage = kind == "plain" ? 30 : 50;
            hurt.enemyHost = enemy;
            enemy.attack = hurt.gameObject;
        }
        Component kindPart = kindType != null ? go.AddComponent(kindType) : null;
        if (kindPart is EnemyGnome gnomePart) gnomePart.enemy = enemy;
        enemy.CurrentState = generic;
        if (kindState != null)
        {
            kindStateField.SetValue(kindPart, kindState);
            if (System.Text.RegularExpressions.Regex.IsMatch(kindState.ToString(), "Chase|Attack|Angry|Aggro|Big|Notice|Seek|Lure|Chomp"))
                enemy.CurrentState = EnemyState.Chase;
        }
        parent.Spawned = true;
        enemiesSpawned.Add(parent);
        root.SetActive(true);
        return parent;
    }
}

public class EnemyParent : MonoBehaviour
{
    public bool Spawned;
    public Enemy Enemy;
    public string enemyName;
}

/// <summary>
/// A monster: it roams the navmesh, walks to what it investigates (then looks about for a while), chases the living
/// player at its chase speed, stands still while stunned, and is gone once dead. Its attack is out only while it
/// chases or investigates. It moves its body by setting the
/// body's velocity, so while stunned the body is the physics' to throw about.
/// </summary>
public class Enemy : MonoBehaviour
{
    public const float InvestigateLinger = 4f;

    public EnemyState CurrentState;
    public Transform CenterTransform;
    public EnemyParent EnemyParent;

    public bool HasHealth;
    public EnemyHealth Health;

    public EnemyRigidbody Rigidbody;

    public bool HasStateStunned;
    public EnemyStateStunned StateStunned;

    public bool HasStateInvestigate;
    public EnemyStateInvestigate StateInvestigate;

    public bool HasStateChase;
    public EnemyStateChase StateChase;

    public bool HasNavMeshAgent;
    public EnemyNavMeshAgent NavMeshAgent;

    public Vector3 investigatePoint;
    /// <summary>Its attack, out only while it goes for something (chasing or investigating).</summary>
    public GameObject attack;
    private EnemyState stateBeforeStun = EnemyState.Roam;
    private float stateTimer;
    private Vector3 roamTarget;
    private readonly UnityEngine.AI.NavMeshPath path = new UnityEngine.AI.NavMeshPath();
    private float repathTimer;

    public void Investigate(Vector3 point)
    {
        if (CurrentState == EnemyState.Stunned || Health.dead) return;
        investigatePoint = point;
        CurrentState = EnemyState.Investigate;
        stateTimer = 0f;
        repathTimer = 0f;
    }

    public void Stun(float time)
    {
        if (Health.dead) return;
        if (CurrentState != EnemyState.Stunned)
        {
            stateBeforeStun = CurrentState;
            stateTimer = 0f;
        }
        CurrentState = EnemyState.Stunned;
        stateTimer = Mathf.Max(stateTimer, time);
    }

    private void Update()
    {
        Rigidbody rb = Rigidbody.rb;
        stateTimer -= Time.deltaTime;
        if (attack != null)
            attack.SetActive(CurrentState == EnemyState.Chase || CurrentState == EnemyState.ChaseBegin
                             || CurrentState == EnemyState.ChaseSlow || CurrentState == EnemyState.Investigate);
        if (CurrentState == EnemyState.Stunned)
        {
            if (stateTimer <= 0f) CurrentState = stateBeforeStun == EnemyState.Stunned ? EnemyState.Roam : stateBeforeStun;
            return;
        }
        Vector3 goal = transform.position;
        float speed = NavMeshAgent.Speed;
        PlayerAvatar player = PlayerAvatar.instance;
        switch (CurrentState)
        {
            case EnemyState.Chase:
            case EnemyState.ChaseBegin:
            case EnemyState.ChaseSlow:
                if (player == null || player.isDisabled) { CurrentState = EnemyState.Roam; return; }
                goal = player.transform.position;
                if (StateChase != null) speed = Mathf.Max(speed, StateChase.Speed);
                break;
            case EnemyState.Investigate:
                goal = investigatePoint;
                if (Flat(goal - transform.position) < 1f)
                {
                    if (stateTimer < -InvestigateLinger) CurrentState = EnemyState.Roam;
                    goal = transform.position;
                }
                else stateTimer = 0f;
                break;
            case EnemyState.Roam:
                if (Flat(roamTarget - transform.position) < 1f || stateTimer < -12f)
                {
                    Vector3 wish = transform.position + Random.insideUnitSphere * 8f;
                    if (UnityEngine.AI.NavMesh.SamplePosition(wish, out UnityEngine.AI.NavMeshHit hit, 4f, UnityEngine.AI.NavMesh.AllAreas))
                        roamTarget = hit.position;
                    stateTimer = 0f;
                }
                goal = roamTarget;
                break;
            default:
                rb.velocity = new Vector3(0f, rb.velocity.y, 0f);
                return;
        }
        Steer(rb, goal, speed);
    }

    // Sets the body's velocity along the navmesh path to the goal.
    private void Steer(Rigidbody rb, Vector3 goal, float speed)
    {
        repathTimer -= Time.deltaTime;
        Vector3 feet = new Vector3(transform.position.x, 0f, transform.position.z);
        if (repathTimer <= 0f)
        {
            repathTimer = 0.5f;
            UnityEngine.AI.NavMesh.CalculatePath(feet, goal, new UnityEngine.AI.NavMeshQueryFilter { areaMask = ~0 }, path);
        }
        Vector3 next = goal;
        foreach (Vector3 corner in path.corners)
            if (Flat(corner - feet) > 0.3f) { next = corner; break; }
        Vector3 to = next - feet;
        to.y = 0f;
        Vector3 velocity = Flat(goal - feet) < 0.8f ? Vector3.zero : to.normalized * speed;
        rb.velocity = new Vector3(velocity.x, rb.velocity.y, velocity.z);
        if (velocity.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;
}

/// <summary>A monster's health: hard impacts while it is stunned (or while NonStunHurtOverride lasts) hurt it; at 0 it dies.</summary>
public class EnemyHealth : MonoBehaviour
{
    public const float HurtSpeed = 6f;

    public int health = 100;
    public bool dead;
    private float overrideTimer;

    private void Start() => GetComponent<Rigidbody>().Collided += (_, speed) => Impact(speed);

    public void NonStunHurtOverride(float time) => overrideTimer = Mathf.Max(overrideTimer, time);

    private void Update() => overrideTimer -= Time.deltaTime;

    /// <summary>An impact of the given speed against the level.</summary>
    public void Impact(float speed)
    {
        Enemy enemy = GetComponent<Enemy>();
        if (dead || speed < HurtSpeed || (enemy.CurrentState != EnemyState.Stunned && overrideTimer <= 0f)) return;
        Hurt(Mathf.RoundToInt((speed - HurtSpeed) * 0.7f) + 1);
    }

    public void Hurt(int damage)
    {
        if (dead) return;
        health = Mathf.Max(0, health - damage);
        Enemy enemy = GetComponent<Enemy>();
        Debug.Log($"{enemy.EnemyParent.enemyName} took {damage} damage ({health} left).");
        if (health > 0) return;
        dead = true;
        enemy.CurrentState = EnemyState.Despawn;
        Debug.Log($"{enemy.EnemyParent.enemyName} died.");
        enemy.EnemyParent.Spawned = false;
        enemy.gameObject.SetActive(false);
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Rigidbody rb;
}

/// <summary>The monster's walking: its default speed, or for a while the speed an override gives it.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed;
    private float overrideSpeed, overrideTimer;

    public float Speed => overrideTimer > 0f ? overrideSpeed : DefaultSpeed;

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideSpeed = speed;
        overrideTimer = time;
    }

    private void Update() => overrideTimer -= Time.deltaTime;
}

public class EnemyStateStunned : MonoBehaviour
{
    public void Set(float time) => GetComponent<Enemy>().Stun(time);
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public void Set(Vector3 position, bool pathfindOnly) => GetComponent<Enemy>().Investigate(position);
}

public class EnemyStateChase : MonoBehaviour
{
    public float Speed;
    public float Acceleration;
}

public class EnemyBirthdayBoy : MonoBehaviour
{
    public enum State
    {
        Idle,
        SeekPlayer,
        CreepyStare,
        Angry,
        Attack,
    }

    public State currentState;
}

public class EnemyDuck : MonoBehaviour
{
    public enum State
    {
        Idle,
        ChaseNavmesh,
        ChaseTowards,
        ChaseMoveBack,
        DeTransform,
        Leave,
    }

    public State currentState;
}

public class EnemyElsa : MonoBehaviour
{
    public enum State
    {
        Idle,
        Transform,
        ChaseBig,
        AttackBig,
    }

    public State currentState;
}

public class EnemyGnome : MonoBehaviour
{
    public enum State
    {
        Idle,
        Spawn,
        Despawn,
    }

    public Enemy enemy;
    public State currentState;
}

public class EnemyHeartHugger : MonoBehaviour
{
    public enum State
    {
        Idle,
        Aggro,
        Lure,
        Chomp,
    }

    public State currentState;
}

public class EnemyTricycle : MonoBehaviour
{
    public enum State
    {
        Idle,
        Notice,
        Chase,
        ChaseFast,
        ChaseUnder,
        ChaseOver,
        Attack,
        AttackOver,
        AttackUnder,
        Honk,
        Stuck,
    }

    public State currentState;
}

/// <summary>A monster's attack: it hurts the player it overlaps, at most once a second.</summary>
public class HurtCollider : MonoBehaviour
{
    public bool playerLogic;
    public int playerDamage;
    public bool playerKill;
    public Enemy enemyHost;
    public bool hasCustomRaycastPosition;
    public Vector3 customRaycastPosition;
    private float cooldown;

    private void Update()
    {
        cooldown -= Time.deltaTime;
        PlayerAvatar player = PlayerAvatar.instance;
        if (!playerLogic || cooldown > 0f || player == null || player.isDisabled || enemyHost == null
            || enemyHost.CurrentState == EnemyState.Stunned || enemyHost.CurrentState == EnemyState.Despawn) return;
        if (!GetComponent<Collider>().bounds.Contains(player.transform.position + Vector3.up * 0.9f)) return;
        cooldown = 1f;
        if (playerKill) player.Die();
        else player.Hurt(playerDamage);
    }
}
