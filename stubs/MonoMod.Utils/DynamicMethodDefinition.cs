// Stands in for MonoMod.Utils: DynamicMethodDefinition copies a method's IL with Mono.Cecil and emits the (patched) copy as a DynamicMethod.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using SRE = System.Reflection.Emit;

namespace MonoMod.Utils
{
    public sealed class DynamicMethodDefinition : IDisposable
    {
        private static readonly Dictionary<short, SRE.OpCode> opCodes = typeof(SRE.OpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(field => (SRE.OpCode)field.GetValue(null)).ToDictionary(code => code.Value);

        private readonly MethodBase original;
        private readonly LoadedAssemblies assemblies = new LoadedAssemblies();

        public DynamicMethodDefinition(MethodBase method)
        {
            original = method;
            var module = assemblies.Read(method.Module.Assembly).MainModule;
            Definition = Copy((MethodDefinition)module.LookupToken(method.MetadataToken));
        }

        /// <summary>
        /// A static copy of the method's body, with `this` as the first parameter when the method is
        /// an instance method; Generate emits it as it stands then.
        /// </summary>
        public MethodDefinition Definition { get; }

        private static MethodDefinition Copy(MethodDefinition source)
        {
            var copy = new MethodDefinition($"DMD<{source.Name}>",
                Mono.Cecil.MethodAttributes.Public | Mono.Cecil.MethodAttributes.Static | Mono.Cecil.MethodAttributes.HideBySig,
                source.ReturnType);
            var parameters = new Dictionary<ParameterDefinition, ParameterDefinition>();
            if (source.HasThis)
            {
                TypeReference self = source.DeclaringType;
                var receiver = new ParameterDefinition("this", Mono.Cecil.ParameterAttributes.None,
                    source.DeclaringType.IsValueType ? new ByReferenceType(self) : self);
                copy.Parameters.Add(receiver);
                parameters[source.Body.ThisParameter] = receiver;
            }
            foreach (var parameter in source.Parameters)
            {
                var clone = new ParameterDefinition(parameter.Name, parameter.Attributes, parameter.ParameterType);
                copy.Parameters.Add(clone);
                parameters[parameter] = clone;
            }
            // The copy joins the source's type, so its module can import references for patches.
            source.DeclaringType.Methods.Add(copy);

            var body = copy.Body;
            body.InitLocals = source.Body.InitLocals;
            var variables = new Dictionary<VariableDefinition, VariableDefinition>();
            foreach (var variable in source.Body.Variables)
            {
                var clone = new VariableDefinition(variable.VariableType);
                body.Variables.Add(clone);
                variables[variable] = clone;
            }
            var instructions = new Dictionary<Instruction, Instruction>();
            foreach (var instruction in source.Body.Instructions)
            {
                var clone = Instruction.Create(OpCodes.Nop);
                clone.OpCode = instruction.OpCode;
                clone.Operand = instruction.Operand;
                clone.Offset = instruction.Offset;
                body.Instructions.Add(clone);
                instructions[instruction] = clone;
            }
            Instruction Map(Instruction instruction) => instruction == null ? null : instructions[instruction];
            foreach (var clone in body.Instructions)
            {
                clone.Operand = clone.Operand switch
                {
                    Instruction target => Map(target),
                    Instruction[] targets => targets.Select(Map).ToArray(),
                    ParameterDefinition parameter => parameters[parameter],
                    VariableDefinition variable => variables[variable],
                    var other => other,
                };
            }
            foreach (var handler in source.Body.ExceptionHandlers)
            {
                body.ExceptionHandlers.Add(new Mono.Cecil.Cil.ExceptionHandler(handler.HandlerType)
                {
                    TryStart = Map(handler.TryStart),
                    TryEnd = Map(handler.TryEnd),
                    FilterStart = Map(handler.FilterStart),
                    HandlerStart = Map(handler.HandlerStart),
                    HandlerEnd = Map(handler.HandlerEnd),
                    CatchType = handler.CatchType,
                });
            }
            return copy;
        }

        /// <summary>
        /// Emits Definition's body as a DynamicMethod in the source's module that skips visibility
        /// checks, so the copy reaches the same private members as the source.
        /// </summary>
        public MethodInfo Generate()
        {
            var body = Definition.Body;
            // Long branch forms only: the emitted code may be longer than the original.
            body.SimplifyMacros();
            var method = new SRE.DynamicMethod(Definition.Name, assemblies.Type(Definition.ReturnType),
                Definition.Parameters.Select(parameter => assemblies.Type(parameter.ParameterType)).ToArray(),
                original.Module, true);
            method.InitLocals = body.InitLocals;
            var il = method.GetILGenerator();
            var locals = body.Variables
                .Select(variable => il.DeclareLocal(assemblies.Type(variable.VariableType), variable.VariableType.IsPinned)).ToArray();
            var code = body.Instructions;
            var labels = code.ToDictionary(instruction => instruction, _ => il.DefineLabel());
            var position = new Dictionary<Instruction, int>();
            for (int i = 0; i < code.Count; i++) position[code[i]] = i;
            int At(Instruction instruction) => instruction == null ? code.Count : position[instruction];
            // Handlers of one try region form one exception block; its end is its last handler's end.
            var blocks = body.ExceptionHandlers.GroupBy(handler => (handler.TryStart, handler.TryEnd))
                .Select(group => (Start: At(group.Key.TryStart), End: group.Max(handler => At(handler.HandlerEnd)))).ToList();
            for (int i = 0; i <= code.Count; i++)
            {
                // Inner blocks close first and outer blocks open first.
                foreach (var _ in blocks.Where(block => block.End == i).OrderByDescending(block => block.Start)) il.EndExceptionBlock();
                if (i == code.Count) break;
                foreach (var _ in blocks.Where(block => block.Start == i).OrderByDescending(block => block.End)) il.BeginExceptionBlock();
                foreach (var handler in body.ExceptionHandlers)
                {
                    if (handler.HandlerType == ExceptionHandlerType.Filter && At(handler.FilterStart) == i) il.BeginExceptFilterBlock();
                    if (At(handler.HandlerStart) != i) continue;
                    switch (handler.HandlerType)
                    {
                        case ExceptionHandlerType.Catch: il.BeginCatchBlock(assemblies.Type(handler.CatchType)); break;
                        case ExceptionHandlerType.Filter: il.BeginCatchBlock(null); break;
                        case ExceptionHandlerType.Finally: il.BeginFinallyBlock(); break;
                        case ExceptionHandlerType.Fault: il.BeginFaultBlock(); break;
                    }
                }
                il.MarkLabel(labels[code[i]]);
                // BeginCatchBlock ends a filter with its own endfilter, and a filter holds only one.
                if (code[i].OpCode.Code != Code.Endfilter) Emit(il, code[i], labels, locals);
            }
            return method;
        }

        private void Emit(SRE.ILGenerator il, Instruction instruction, Dictionary<Instruction, SRE.Label> labels, SRE.LocalBuilder[] locals)
        {
            var op = opCodes[instruction.OpCode.Value];
            switch (instruction.Operand)
            {
                case null: il.Emit(op); break;
                case Instruction target: il.Emit(op, labels[target]); break;
                case Instruction[] targets: il.Emit(op, targets.Select(target => labels[target]).ToArray()); break;
                case VariableDefinition variable: il.Emit(op, locals[variable.Index]); break;
                // Definition is static, so a parameter's index is its argument number.
                case ParameterDefinition parameter: il.Emit(op, (short)parameter.Index); break;
                case int value: il.Emit(op, value); break;
                case sbyte value: il.Emit(op, value); break;
                case byte value: il.Emit(op, value); break;
                case long value: il.Emit(op, value); break;
                case float value: il.Emit(op, value); break;
                case double value: il.Emit(op, value); break;
                case string value: il.Emit(op, value); break;
                case TypeReference type: il.Emit(op, assemblies.Type(type)); break;
                case FieldReference field: il.Emit(op, assemblies.Field(field)); break;
                case MethodReference called:
                    var member = assemblies.Method(called);
                    if (member is ConstructorInfo constructor) il.Emit(op, constructor);
                    else il.Emit(op, (MethodInfo)member);
                    break;
                // Operands of any other kind throw here, such as the call site of a calli
                // instruction, which MonoMod's own DynamicMethod generator emits.
                default: throw new NotSupportedException($"Cannot emit {instruction.OpCode} with a {instruction.Operand.GetType().Name} operand.");
            }
        }

        public void Dispose() => assemblies.Dispose();
    }

    /// <summary>
    /// Reads the loaded assemblies' files with Cecil, and maps Cecil references back to the
    /// loaded types and members through their metadata tokens.
    /// </summary>
    internal sealed class LoadedAssemblies : IAssemblyResolver
    {
        private readonly Dictionary<string, AssemblyDefinition> read = new Dictionary<string, AssemblyDefinition>();

        internal AssemblyDefinition Read(Assembly assembly)
        {
            var name = assembly.GetName().Name;
            if (!read.TryGetValue(name, out var definition))
                read[name] = definition = AssemblyDefinition.ReadAssembly(assembly.Location, new ReaderParameters { AssemblyResolver = this });
            return definition;
        }

        public AssemblyDefinition Resolve(AssemblyNameReference name) => Read(Load(name.Name, name.FullName));

        public AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters) => Resolve(name);

        private static Assembly Load(string name, string fullName)
            => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == name)
                ?? Assembly.Load(new AssemblyName(fullName));

        private static Module Module(ModuleDefinition module) => Load(module.Assembly.Name.Name, module.Assembly.FullName).ManifestModule;

        internal Type Type(TypeReference type)
        {
            switch (type)
            {
                case ByReferenceType reference: return Type(reference.ElementType).MakeByRefType();
                case PointerType pointer: return Type(pointer.ElementType).MakePointerType();
                case ArrayType array: return array.IsVector ? Type(array.ElementType).MakeArrayType() : Type(array.ElementType).MakeArrayType(array.Rank);
                case GenericInstanceType generic: return Type(generic.ElementType).MakeGenericType(generic.GenericArguments.Select(Type).ToArray());
                // Pinned and modified types are their element type.
                case TypeSpecification specification: return Type(specification.ElementType);
            }
            var definition = type.Resolve() ?? throw new TypeLoadException("Cannot resolve " + type.FullName);
            return Module(definition.Module).ResolveType(definition.MetadataToken.ToInt32());
        }

        internal MethodBase Method(MethodReference method)
        {
            if (method is GenericInstanceMethod generic)
                return ((MethodInfo)Method(generic.ElementMethod)).MakeGenericMethod(generic.GenericArguments.Select(Type).ToArray());
            var owner = Type(method.DeclaringType);
            // Methods of multi-dimensional arrays (Get, Set, Address, constructors) exist only at run time.
            if (method.DeclaringType is ArrayType)
                return method.Name == ".ctor"
                    ? (MethodBase)owner.GetConstructors().First(c => c.GetParameters().Length == method.Parameters.Count)
                    : owner.GetMethod(method.Name);
            var definition = method.Resolve() ?? throw new MissingMethodException("Cannot resolve " + method.FullName);
            var found = Module(definition.Module).ResolveMethod(definition.MetadataToken.ToInt32());
            return owner.IsGenericType ? MethodBase.GetMethodFromHandle(found.MethodHandle, owner.TypeHandle) : found;
        }

        internal FieldInfo Field(FieldReference field)
        {
            var owner = Type(field.DeclaringType);
            var definition = field.Resolve() ?? throw new MissingFieldException("Cannot resolve " + field.FullName);
            var found = Module(definition.Module).ResolveField(definition.MetadataToken.ToInt32());
            const BindingFlags declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
            return owner.IsGenericType ? owner.GetFields(declared).First(candidate => candidate.MetadataToken == found.MetadataToken) : found;
        }

        public void Dispose()
        {
            foreach (var definition in read.Values) definition.Dispose();
            read.Clear();
        }
    }
}
