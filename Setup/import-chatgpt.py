"""Imports ChatGPT exports into the Wissen folder beside this script.

Each argument is an export ZIP. Its conversations.json lists the conversations; every one becomes
a Markdown note with its title as heading, then each message's author and text in the order of the
conversation. A ZIP without conversations.json is reported on stderr, and the script ends with
exit code 1 once all ZIPs have been read.
"""
import json
import os
import re
import sys
import zipfile

WISSEN = os.path.join(os.path.dirname(os.path.abspath(__file__)), "Wissen")


def messages(conversation):
    """Follows the parents from the current node back to the root and returns them in order."""
    mapping = conversation.get("mapping") or {}
    node = conversation.get("current_node")
    found = []
    while node in mapping:
        message = mapping[node].get("message") or {}
        parts = (message.get("content") or {}).get("parts") or []
        text = "\n".join(part for part in parts if isinstance(part, str)).strip()
        if text:
            found.append(((message.get("author") or {}).get("role") or "unbekannt", text))
        node = mapping[node].get("parent")
    return reversed(found)


def note(conversation):
    title = conversation.get("title") or "Ohne Titel"
    name = re.sub(r'[<>:"/\\|?*\x00-\x1f]', "_", title).strip(" .") or "Ohne Titel"
    if conversation.get("id"):
        name += " (" + conversation["id"][:8] + ")"
    lines = ["# " + title, ""]
    for author, text in messages(conversation):
        lines += ["**" + author + ":**", "", text, ""]
    with open(os.path.join(WISSEN, name + ".md"), "w", encoding="utf-8") as file:
        file.write("\n".join(lines))


def main(paths):
    failed = False
    for path in paths:
        with zipfile.ZipFile(path) as archive:
            if "conversations.json" not in archive.namelist():
                print(path + ": keine conversations.json im Export.", file=sys.stderr)
                failed = True
                continue
            conversations = json.loads(archive.read("conversations.json").decode("utf-8"))
        os.makedirs(WISSEN, exist_ok=True)
        for conversation in conversations:
            note(conversation)
        print(path + ": " + str(len(conversations)) + " Unterhaltungen importiert.")
    return 1 if failed else 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
