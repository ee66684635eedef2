#!/usr/bin/env bash
# Stand-in for the Semilla's console assistant, the program that SemillaTerminalBridge drives.
# The real one answers from its own memory and model and is not part of this repository; this
# one builds each answer from the question itself, in the shape the bridge reads:
#   ask-api "<question>", ask-api-external "<question>": one answer, then exit
#   no sub-command: command lines read from standard input until "exit"

allowed=" status ai-status learn-sync learn-sync-status memories device-mode help api-status "

answer()
{
    local question="$1"
    if [[ "$question" == "Archivo actual:"* ]]; then
        local code change
        code=$(printf '%s\n' "$question" | awk '/^```/ { fence++; next } fence == 1')
        change=$(printf '%s\n' "$question" | sed -n 's/^Cambio pedido: //p')
        printf '```python\n%s\n# Cambio aplicado: %s\n```\n' "$code" "$change"
        echo "Agregue al archivo el cambio pedido: $change."
        return
    fi

    question="${question##*Pregunta: }"
    local verbs='^[[:space:]]*(crea|creame|hazme|genera|escribe|programa|desarrolla|construye)[[:space:]]+((un|una|el|la|los|las)[[:space:]]+)?(.*)$'
    if [[ "${question,,}" =~ $verbs ]]; then
        local topic="${BASH_REMATCH[4]//\"/\'}"
        printf '```python\n"""%s"""\n\n\ndef main():\n    print("%s")\n\n\nif __name__ == "__main__":\n    main()\n```\n' "$topic" "$topic"
        echo "El programa muestra \"$topic\" al ejecutarse."
        return
    fi

    echo "Sobre \"$question\" la memoria local no tiene mas datos registrados."
}

case "${1:-}" in
    ask-api)
        echo "SEMILLA IA"
        echo "Respuesta basada en memoria local:"
        answer "${2:-}"
        exit 0
        ;;
    ask-api-external)
        echo "SEMILLA IA"
        echo "Respuesta generada por IA local:"
        answer "${2:-}"
        exit 0
        ;;
esac

while IFS= read -r line; do
    echo "semilla> $line"
    read -r command arguments <<< "$line"
    if [[ "$command" == "exit" ]]; then
        echo "Cerrando terminal de Semilla."
        exit 0
    elif [[ "$allowed" == *" ${command,,} "* ]]; then
        echo "Comando ${command,,} ejecutado${arguments:+ con argumentos: $arguments}."
    elif [[ -n "$command" && "$command" != "N" ]]; then
        echo "Comando no reconocido: $command"
    fi
done
exit 0
